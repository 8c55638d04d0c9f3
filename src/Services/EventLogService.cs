/*
 * Writes event log records through the database context and reads them back one page at a time.
 * Each record is filed under a main source and source ID plus any extra AddSource entries, and
 * every copy shares one row key. Info, Warning and Error differ only in the level text passed to
 * Add. Add saves at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Models;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    /// <summary>
    /// Records per source and source id. A row key that falls as time passes makes the newest
    /// record come first; a page starts after the row key given.
    /// </summary>
    public class EventLogService : IEventLogService
    {
        private readonly LandedexDbContext db;

        public EventLogService(LandedexDbContext db)
        {
            this.db = db;
        }

        public void Info(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null)
        {
            Add("Info", source, sourceId, message, details, addSources);
        }

        public void Warning(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null)
        {
            Add("Warning", source, sourceId, message, details, addSources);
        }

        public void Error(EventLogSource source, object sourceId, string message, object details = null, AddSource[] addSources = null)
        {
            Add("Error", source, sourceId, message, details, addSources);
        }

        public async Task<IList<EventLogRecord>> GetRecords(EventLogSource source, object sourceId, string startRowKey, int recordsCount)
        {
            // The ID is compared as text, so an int 42 matches records stored with "42".
            var id = sourceId.ToString();
            var query = db.EventLogRecords.Where(r => r.Source == source.ToString() && r.SourceId == id);
            if (!string.IsNullOrEmpty(startRowKey))
                query = query.Where(r => string.Compare(r.RowKey, startRowKey) > 0);

            // Sorting row keys in ascending order gives the newest records first. startRowKey is
            // exclusive, so passing the last key of one page returns the next page.
            return await query.OrderBy(r => r.RowKey).Take(recordsCount).ToListAsync();
        }

        private void Add(string level, EventLogSource source, object sourceId, string message, object details, AddSource[] addSources)
        {
            var now = DateTime.UtcNow;
            // Subtracting from the maximum tick count makes later times give smaller numbers.
            // Padding to 19 digits makes text order match number order. The eight hex characters
            // from a new GUID keep records written in the same tick apart.
            var rowKey = (DateTime.MaxValue.Ticks - now.Ticks).ToString("d19") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // String details are stored as they are, other objects as JSON, and null stays null.
            var detailsText = details == null ? null : details as string ?? JsonUtility.Serialize(details);

            // The main source comes first, then each extra source, and each of them gets its own
            // copy of the record.
            var sources = new[] { new { Source = source, SourceId = sourceId.ToString() } }
                .Concat((addSources ?? new AddSource[0]).Select(s => new { s.Source, SourceId = s.SourceId.ToString() }));

            foreach (var s in sources)
            {
                db.EventLogRecords.Add(new EventLogRecord
                {
                    Source = s.Source.ToString(),
                    SourceId = s.SourceId,
                    RowKey = rowKey,
                    Level = level,
                    Message = message,
                    Details = detailsText,
                    Created = now
                });
            }

            db.SaveChanges();
        }
    }
}
