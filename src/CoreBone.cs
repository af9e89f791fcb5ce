/*
 * Lists three body bones, with Unknown first so a default value is Unknown.
 */
namespace NpcPhysics;

internal enum CoreBone { Unknown, Hips, Chest, Head }
