/*
 * Turns on EventLog notification for users whose email is in the static receiver list, which must
 * be filled before the job runs. A null or empty list is logged and the job returns without
 * querying users. Matching users get the flag set on the loaded entities and their user names are
 * logged; no save call is made here.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Migrations;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class MigrateEventLogNotificationSettings : OneTimeJob
{
    /// <summary>
    /// Public and static, so code outside the job sets it before DoWork reads it. Null and an empty
    /// array are treated the same: nothing to do.
    /// </summary>
    public static string[] EventLogNotificationReceivers;
    public override Guid JobId          => Guid.Parse("a83842e8-31c0-4479-aa3b-bdd5fb229884");
    public override DateTime DateOfCoding => new(2024, 4, 25, 7, 30, 00);

    public MigrateEventLogNotificationSettings(ILogger<MigrateEventLogNotificationSettings> logger): base(logger)
    {
    }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        if (EventLogNotificationReceivers == null ||
            !EventLogNotificationReceivers.Any())
        {
            _logger.LogInformation("EventLog notifications have not been enabled for any user during application-settings migration");
            return;
        }
        
        // Matching is exact equality on Email. For example, a list of two addresses loads at most
        // the users with exactly those two emails.
        var usersToBeNotified = unitOfWork.GetDbSetRaw<ApplicationUser>()
            .Where(u => EventLogNotificationReceivers.Contains(u.Email))
            .ToList();

        usersToBeNotified.ForEach(u => u.EventLogNotification = true);
        // Names are joined with ", ". With no match the log shows an empty list, not an error.
        _logger.LogInformation("EventLog notifications have been enabled for users {usernames} during application-settings migration", 
                                             string.Join(", ", usersToBeNotified.Select(u => u.UserName).ToList()));
    }
}
