/*
 * Loads every scheduled task except Onboarding ones and shifts each number in the fifth,
 * day-of-week field of its cron expression up by one, with 6 wrapping to 0. The change is made in
 * place on the loaded ScheduledTask objects.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class ScheduledTaskWeekdayFix : OneTimeJob
    {
        public ScheduledTaskWeekdayFix(ILogger<ScheduledTaskWeekdayFix> logger) : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("dc774834-4aeb-434d-b8b2-7345e9d35859");
        public override DateTime DateOfCoding => new DateTime(2020, 3, 30, 7, 30, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var scheduledTaskRepo = unitOfWork.GetRepository<ScheduledTask>();

            scheduledTaskRepo.FindAll(t => t.Interval != TaskInterval.Onboarding)
                .ToList()
                .ForEach(t =>
                {
                    var segments = t.CronInterval.Split(" ");
                    // The expression must have at least five space-separated fields, or indexing
                    // throws.
                    var dayOfTheWeek = segments[4];

                    // A wildcard day field means every day, so it needs no shift.
                    if (dayOfTheWeek != "*")
                    {
                        var days = dayOfTheWeek.Split(",");
                        // Example: "0 8 * * 1,6" becomes "0 8 * * 2,0". Only the first four fields
                        // plus the new day list are kept. Each day entry must be a plain integer,
                        // because ranges or names make int.Parse throw.
                        t.CronInterval = string.Join(" ", segments.Take(4)) + " " +
                                         string.Join(",", days.Select(d => int.Parse(d) == 6 ? 0 : (int.Parse(d)+1)));
                    }
                });
        }
    }
}
