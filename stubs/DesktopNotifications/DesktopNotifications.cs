// Заглушка вместо DesktopNotifications(.Windows) и рабочего стола: уведомление печатается в stdout
// (заголовок, текст, кнопки с их actionId); строка, введённая в stdin сервиса, = нажатие кнопки с этим actionId.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DesktopNotifications
{
    public class Notification
    {
        public string Title { get; set; }
        public string Body { get; set; }
        /* кнопки: заголовок -> actionId */
        public Dictionary<string, string> Buttons { get; } = new Dictionary<string, string>();
    }

    public class NotificationActivatedEventArgs : EventArgs
    {
        public NotificationActivatedEventArgs(string actionId) { ActionId = actionId; }
        public string ActionId { get; }
    }

    public class NotificationDismissedEventArgs : EventArgs
    {
    }

    public interface INotificationManager
    {
        event EventHandler<NotificationActivatedEventArgs> NotificationActivated;
        event EventHandler<NotificationDismissedEventArgs> NotificationDismissed;
        void Initialize();
        void ShowNotification(Notification notification);
    }
}

namespace DesktopNotifications.Windows
{
    public class WindowsNotificationManager : INotificationManager
    {
        public event EventHandler<NotificationActivatedEventArgs> NotificationActivated;
        /// <summary>
        /// This event is never raised here; the library raises it when the user dismisses a
        /// notification without pressing a button.
        /// </summary>
        public event EventHandler<NotificationDismissedEventArgs> NotificationDismissed;

        /* нажатия кнопок читаются из stdin */
        public void Initialize()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Any non-empty stdin line counts as a press, even when no notification is
                    // showing.
                    if (line.Trim().Length > 0)
                        NotificationActivated?.Invoke(this, new NotificationActivatedEventArgs(line.Trim()));
                }
            }) { IsBackground = true }.Start();
        }

        public void ShowNotification(Notification notification)
        {
            var text = $"[notification] {notification.Title}: {notification.Body}";
            foreach (var button in notification.Buttons)
                text += $"\n  [{button.Key}] {button.Value}";
            Console.WriteLine(text);
        }
    }
}
