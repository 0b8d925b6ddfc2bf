// Stand-ins for the Unibase platform's push reminders and its conference (call) service: they write
// what they are given to the program's log (its standard output), one line each.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Core.Helpers.Conference.Enums;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Reminders.Requests;

namespace Unibase.Platform.Reminders.Requests
{
    public class RedirectOptions
    {
        public long RefId { get; set; }
    }

    public class Reminder
    {
        public long FromUserId { get; set; }

        public long ToUserId { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        public int ReminderTypeId { get; set; }

        public RedirectOptions RedirectOptions { get; set; }
    }
}

namespace Unibase.Platform.Reminders.Managers
{
    public interface IReminderManager : IManager
    {
        Task SendReminderAsync(ActionRequest request, Reminder reminder);
    }

    public class ReminderManager : IReminderManager
    {
        public Task SendReminderAsync(ActionRequest request, Reminder reminder)
        {
            Console.WriteLine("Reminder " + JsonSerializer.Serialize(reminder));
            return Task.CompletedTask;
        }
    }
}

namespace Unibase.Core.Helpers.Conference.Enums
{
    public enum ChannelType
    {
        Audio,
        Video
    }

    public enum ConferenceType
    {
        Video
    }

    public enum ParticipantType
    {
        Host,
        IndividualInternal
    }
}

namespace Unibase.Core.Helpers.Conference.Requests
{
    public class Participant
    {
        public long ParticipantId { get; set; }

        public string ParticipantName { get; set; }

        public ParticipantType ParticipantType { get; set; }
    }

    public class Conference
    {
        public ChannelType ChannelType { get; set; }

        public ConferenceType ConferenceType { get; set; }

        public string ConferenceName { get; set; }

        public long ConferenceId { get; set; }

        public List<Participant> Participants { get; set; }
    }
}

namespace Unibase.Core.Helpers
{
    public static class ConferenceHelper
    {
        public static Task CreateAsync(Conference.Requests.Conference conference)
        {
            Console.WriteLine("Conference " + JsonSerializer.Serialize(conference));
            return Task.CompletedTask;
        }
    }
}
