/*
 * JSON-serialisable summary of a scheduled task run that holds per-device result items. ToString
 * and Deserialize round-trip it through Newtonsoft JSON, and ToStringFlattened renders it as one
 * line of text. Merge folds a newer run into an existing report, keeping at most one item per
 * device, the newest.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ScheduledTaskExecutionReport
    {
        public ScheduledTaskExecutionReport()
        {
            Items = new List<ScheduledTaskExecutionReportItem>();
        }

        public int ScheduledTaskId { get; set; }

        public bool Success { get; set; }

        public bool Preview { get; set; }

        public DateTime ExecutionTime { get; set; }

        public bool IncrementalItems { get; set; }

        public virtual List<ScheduledTaskExecutionReportItem> Items { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Parts are joined with " / ". A preview report leaves out the task id and execution time.
        /// Example: a non-preview report for task 7 with two items gives "Success: True /
        /// ScheduledTaskId: 7 / ExecutionTime: ... / Devices: a (Triggered), b (Failed)".
        /// </summary>
        public string ToStringFlattened()
        {
            var details = new List<string>();

            details.Add($"Success: {Success}");

            if (!Preview)
            {
                details.Add($"ScheduledTaskId: {ScheduledTaskId}");

                details.Add($"ExecutionTime: {ExecutionTime}");
            }

            if (Items != null && Items.Count > 0)
            {
                details.Add($"Devices: " + string.Join(", ", Items.Select(i => $"{i.DeviceId} ({i.Result})")));
            }

            return string.Join(" / ", details);
        }

        /// <summary>
        /// Preview reports are ignored. Otherwise the incoming items are appended, the whole list
        /// is sorted newest first, and one pass keeps only the first (newest) item per DeviceId
        /// while dropping anything that would sit at index maxItems or beyond. Example: with
        /// maxItems 2, items A@10, B@9, A@8 and C@7 reduce to A@10 and B@9. With maxItems 0 or
        /// less, every item is removed.
        /// </summary>
        public void Merge(ScheduledTaskExecutionReport report, int maxItems)
        {
            if (report.Preview)
            {
                return;
            }

            ExecutionTime = report.ExecutionTime;

            // Records whether the item list is capped, that is, whether maxItems is positive.
            IncrementalItems = maxItems > 0;

            Items.AddRange(report.Items);

            Items = Items
                .OrderByDescending(x => x.ExecutionTime)
                .ToList();

            int itemCounter = 0;

            var deviceIdsInReport = new HashSet<string>();

            // RemoveAt shifts the next item into the current index, so the counter only advances
            // when an item is kept.
            while (itemCounter < Items.Count)
            {
                if (deviceIdsInReport.Contains(Items[itemCounter].DeviceId) || itemCounter >= maxItems)
                {
                    Items.RemoveAt(itemCounter);
                }
                else
                {
                    deviceIdsInReport.Add(Items[itemCounter].DeviceId);

                    itemCounter++;
                }
            }
        }
        
        public static ScheduledTaskExecutionReport Deserialize(string json) 
        {
            return JsonConvert.DeserializeObject<ScheduledTaskExecutionReport>(json);
        }
    }
}
