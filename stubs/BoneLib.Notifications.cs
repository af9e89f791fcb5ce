// Stand-in for BoneLib's on-screen notifications: each is printed and kept.
using System;
using System.Collections.Generic;

namespace BoneLib.Notifications;

public enum NotificationType { Information, Warning, Error, Success }

public sealed class Notification
{
    public string Title { get; set; }
    public string Message { get; set; }
    public NotificationType Type { get; set; }
    public bool ShowTitleOnPopup { get; set; }
    public float PopupLength { get; set; }
}

public static class Notifier
{
    public static readonly List<Notification> Sent = new();
    public static void Send(Notification notification)
    {
        // Prints and keeps the notification; BoneLib's Send shows a popup in the game instead.
        Sent.Add(notification);
        Console.WriteLine($"[Notification: {notification.Title}] {notification.Message}");
    }
}
