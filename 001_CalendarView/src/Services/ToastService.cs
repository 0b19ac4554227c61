/*
 * Builds and shows a long-lasting Windows reminder toast for one event with the toolkit's
 * ToastContentBuilder. It chooses the audio from the sound option. It writes the title with the
 * remaining time, then the time line, then the location if one is given. Last it adds a snooze
 * choice of 5, 15 or 60 with snooze and dismiss buttons, taking every label from the localization
 * singleton.
 */
using Google.Apis.Calendar.v3.Data;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.IO;
using System.Windows;

namespace CalendarView.Services
{
    public static class ToastService
    {
        public static void ShowEventReminder(string title, string timeInfo, string remainingTime, string location = "", NotificationSoundOption soundOption = NotificationSoundOption.Default, string customSoundPath = "")
        {
            // 콘텐츠 구성
            var builder = new ToastContentBuilder();

            // Toast sound
            // Windows uses specific URIs for system sounds. "ms-winsoundevent:Notification.Default" is one.
            switch (soundOption)
            {
                case NotificationSoundOption.None:
                    // None still supplies a sound URI but marks it silent, so the toast plays
                    // nothing.
                    builder.AddAudio(new Uri("ms-winsoundevent:Notification.Default"), silent: true);
                    break;
                case NotificationSoundOption.Custom:
                    // The custom file is used only when the path is non-empty and the file exists.
                    // Otherwise it falls back to the same reminder sound that Default uses.
                    if (!string.IsNullOrEmpty(customSoundPath) && File.Exists(customSoundPath))
                    {
                        builder.AddAudio(new Uri(customSoundPath)); 
                    }
                    else
                    {
                        builder.AddAudio(new Uri("ms-winsoundevent:Notification.Reminder"));
                    }
                    break;
                default: // Default
                    builder.AddAudio(new Uri("ms-winsoundevent:Notification.Reminder"));
                    break;
            }

            // Set duration and scenario for reminders
            builder.Content.Duration = ToastDuration.Long; 
            builder.Content.Scenario = ToastScenario.Reminder;

            // Title and remaining time share the first line, so "Standup" and "10 min" give
            // "Standup (10 min)".
            builder.AddText(title + " (" + remainingTime + ")");
            builder.AddText(timeInfo ?? "");

            // 위치 정보 표시
            if (!string.IsNullOrWhiteSpace(location))
            {
                builder.AddText(location ?? "");
            }

            // Snooze input and buttons
            var loc = LocalizationManager.Instance;
            // The snooze button finds this box through the id "snoozeTime", so both ids must stay
            // the same. The item ids 5, 15 and 60 match the snooze labels, and 5 is preselected.
            builder.AddToastInput(new ToastSelectionBox("snoozeTime")
            {
                DefaultSelectionBoxItemId = "5",
                Items =
                {
                    new ToastSelectionBoxItem("5", loc.Toast_Snooze_5min),
                    new ToastSelectionBoxItem("15", loc.Toast_Snooze_15min),
                    new ToastSelectionBoxItem("60", loc.Toast_Snooze_1hr)
                }
            });
            builder.AddButton(new ToastButtonSnooze(loc.Toast_Snooze_Btn) 
            { 
                SelectionBoxId = "snoozeTime" 
            })
            .AddButton(new ToastButtonDismiss(loc.Toast_Dismiss_Btn));

            // Show toast using simple builder
            builder.Show();
        }
    }
}
