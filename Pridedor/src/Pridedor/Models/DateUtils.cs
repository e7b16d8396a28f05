/*
 * Static factories for DateFrame intervals in local time: current month up to today, the whole
 * previous month, and the last seven days.
 */
using System;

namespace Pridedor.Models;

public class DateUtils
{
    public static DateFrame GetCurrentMonthRange()
    {
        var now = DateTime.Now;
        var start = new DateTimeOffset(new DateTime(now.Year, now.Month, 1));
        // Both ends are local midnight, so To is today's date without the current time of day.
        var end = new DateTimeOffset(new DateTime(now.Year, now.Month, now.Day));
        
        return new DateFrame
        {
            From = start,
            To = end
        };
    }
    
    public static DateFrame GetPreviousMonthRange()
    {
        // In January this yields December of the prior year; DaysInMonth gives the last day, such
        // as 29 for a leap-year February.
        var now = DateTime.Now.AddMonths(-1);
        var start = new DateTimeOffset(new DateTime(now.Year, now.Month, 1));
        var end = new DateTimeOffset(new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month)));
        
        return new DateFrame
        {
            From = start,
            To = end
        };
    }
    
    public static DateFrame GetUnlicensedDateRange()
    {
        var now = DateTime.Now;
        // Unlike the month ranges, both ends keep the current time of day.
        var start = new DateTimeOffset(now.AddDays(-7));
        
        return new DateFrame
        {
            From = start,
            To = new DateTimeOffset(now),
        };
    }
}
