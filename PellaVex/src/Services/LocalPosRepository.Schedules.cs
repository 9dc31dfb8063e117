/*
 * Reads and writes tb_staff_schedule rows, where one staff member's schedules and rates for a week
 * are held as two text columns under the pair person_id and start_day. The read returns the rows
 * whose start_day text equals the argument and turns NULL text columns into empty strings. The
 * write inserts or overwrites rows by that pair, with the whole batch inside a single
 * ExecuteInTransactionAsync call.
 */
using Microsoft.Data.Sqlite;
using PellaVex.Models;

namespace PellaVex.Services;

/// <summary>
/// tb_staff_schedule — local cache of staff weekly schedules and rates,
/// keyed by person_id and start_day.
/// </summary>
public sealed partial class LocalPosRepository
{
    /// <summary>Rows whose start_day equals startDay exactly.</summary>
    public async Task<List<StaffScheduleRow>> GetStaffSchedulesByStartDayAsync(string startDay, CancellationToken cancellationToken = default)
    {
        return await _db.ExecuteAsync(conn =>
        {
            using var cmd = Command(conn, null, """
                SELECT person_id, start_day, schedules, rates
                FROM tb_staff_schedule
                WHERE start_day = @day
                """);
            // Matching is plain text equality, so a startDay written in a different format from
            // the stored values returns no rows.
            cmd.Parameters.AddWithValue("@day", startDay);
            var rows = new List<StaffScheduleRow>();
            using var reader = cmd.ExecuteReader();
            // person_id is read with GetInt32 directly, with no NULL check; the text columns get
            // one.
            while (reader.Read())
                rows.Add(new StaffScheduleRow
                {
                    PersonId = reader.GetInt32(0),
                    StartDay = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Schedules = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Rates = reader.IsDBNull(3) ? "" : reader.GetString(3),
                });
            return rows;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Upsert each row by person_id/start_day in one transaction.</summary>
    public async Task UpsertStaffSchedulesAsync(IReadOnlyList<StaffScheduleRow> rows, CancellationToken cancellationToken = default)
    {
        await _db.ExecuteInTransactionAsync((conn, tx) =>
        {
            foreach (var r in rows)
            {
                // When the (person_id, start_day) pair already exists, the row keeps its key and
                // gets new schedules, rates and a last_modified of the current Unix time in
                // seconds. A new pair is inserted.
                using var up = Command(conn, tx, """
                    INSERT INTO tb_staff_schedule (person_id, start_day, schedules, rates, last_modified)
                    VALUES (@person, @day, @schedules, @rates, strftime('%s','now'))
                    ON CONFLICT(person_id, start_day) DO UPDATE SET
                      schedules = excluded.schedules,
                      rates = excluded.rates,
                      last_modified = excluded.last_modified
                    """);
                up.Parameters.AddWithValue("@person", r.PersonId);
                up.Parameters.AddWithValue("@day", r.StartDay);
                // Null text is stored as "", so this path never writes NULL into schedules or
                // rates; StartDay is bound as given.
                up.Parameters.AddWithValue("@schedules", r.Schedules ?? "");
                up.Parameters.AddWithValue("@rates", r.Rates ?? "");
                up.ExecuteNonQuery();
            }
            // The count is only the lambda's result and is not returned by this method. An empty
            // list runs no statements.
            return rows.Count;
        }, cancellationToken).ConfigureAwait(false);
    }
}
