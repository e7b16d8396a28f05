/*
 * Observable date interval that raises change notifications for From and To, converts to an
 * invoicing-date query range, formats as a day-month-year pair, and can be clamped so neither end
 * lies after today.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using KSeF.Client.Core.Models.Invoices;

namespace Pridedor.Models;

public class DateFrame : ObservableObject
{
    private DateTimeOffset _from;
    private DateTimeOffset _to;
    public DateTimeOffset From
    {
        get => _from;
        set => SetProperty(ref _from, value);
    }

    public DateTimeOffset To
    {
        get => _to;
        set => SetProperty(ref _to, value);
    }

    /// <summary>
    /// The end is rebuilt as 23:59:59 at UTC offset zero on To's calendar day, so the whole final
    /// day is covered; From keeps only its date.
    /// </summary>
    public DateRange ToDateRange() => new()
    {
        From = From.Date,
        To = new DateTimeOffset(To.Year, To.Month, To.Day, 23, 59, 59, TimeSpan.Zero),
        DateType = DateType.Invoicing
    };

    public override string ToString()
    {
        return $"{From.Date.ToString(@"dd-MM-yyyy", CultureInfo.InvariantCulture)}_{To.Date.ToString(@"dd-MM-yyyy", CultureInfo.InvariantCulture)}";
    }
    
    /// <summary>
    /// Writes the backing fields directly, so no change notification is raised, and a clamped end
    /// takes the current time, not midnight.
    /// </summary>
    public void MakeNotFuture()
    {
        if (From.Date > DateTimeOffset.Now.Date) {
            _from = DateTimeOffset.Now;
        }
        if (To.Date > DateTimeOffset.Now.Date)
        {
            _to = DateTimeOffset.Now;
        }
    }

    public bool EqualsDate(DateFrame other) => other is null ? false : From.Date == other.From.Date && To.Date == other.To.Date;

    public DateFrame Clone() => new DateFrame {From = From, To = To};
}
