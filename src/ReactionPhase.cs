/*
 * Lists reaction phases, with Calm first so a default value is Calm.
 */
namespace NpcPhysics;

internal enum ReactionPhase { Calm, Staggering, Bracing, Recovering, Inactive }
