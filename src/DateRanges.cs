using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A range request: its start and end dates in DateQueries' format.
/// </summary>
internal sealed class LookupRequest
{
  public string StartDate;
  public string EndDate;
  public List<string> Items;
  public string Note;
}

// The iterators' state: -2 before GetEnumerator, 0 at the start, 1 after a step, -1 when done.
// GetEnumerator hands out the iterator itself the first time on its own thread, and a fresh copy
// otherwise.

internal sealed partial class DateRangeSplitter
{
  private sealed partial class DateSliceRange
  {
    private int state;
    private readonly int initialThreadId;
    private Tuple<DateTime, DateTime> current;
    private DateTime sliceEnd;
    public DateTime start;
    public DateTime end;

    public Tuple<DateTime, DateTime> Current { get { return current; } }
    object IEnumerator.Current { get { return current; } }

    public IEnumerator<Tuple<DateTime, DateTime>> GetEnumerator()
    {
      if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
      {
        state = 0;
        return this;
      }
      return new DateSliceRange(0) { start = start, end = end };
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    void IEnumerator.Reset() { throw new NotSupportedException(); }
    public void Dispose() { }
  }
}

internal sealed partial class DateQueries
{
  private static DateTime ParseDate(string text)
  {
    return DateTime.ParseExact(text, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
  }

  private static string FormatDate(DateTime date)
  {
    return date.ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
  }

  private sealed partial class DateEnumerator
  {
    private int state;
    private readonly int initialThreadId;
    private string current;
    private DateTime cursor;
    private DateTime last;
    public string fromText;
    public string toText;

    public string Current { get { return current; } }
    object IEnumerator.Current { get { return current; } }

    public IEnumerator<string> GetEnumerator()
    {
      if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
      {
        state = 0;
        return this;
      }
      return new DateEnumerator(0) { fromText = fromText, toText = toText };
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    void IEnumerator.Reset() { throw new NotSupportedException(); }
    public void Dispose() { }
  }

  private sealed partial class ChangeEnumerator
  {
    private int state;
    private readonly int initialThreadId;
    private LookupRequest current;
    private DateTime sliceEnd;
    private DateTime end;
    public LookupRequest request;

    public LookupRequest Current { get { return current; } }
    object IEnumerator.Current { get { return current; } }

    public IEnumerator<LookupRequest> GetEnumerator()
    {
      if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
      {
        state = 0;
        return this;
      }
      return new ChangeEnumerator(0) { request = request };
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    void IEnumerator.Reset() { throw new NotSupportedException(); }
    public void Dispose() { }
  }
}

internal sealed partial class DateRangeSplitter
{
  private sealed partial class DateSliceRange : IEnumerable<Tuple<DateTime, DateTime>>, IEnumerable, IEnumerator<Tuple<DateTime, DateTime>>, IDisposable, IEnumerator
  {
    /// <summary>
    /// State 0 starts a fresh enumeration, and the thread id records the creating thread.
    /// </summary>
    public DateSliceRange(int state)
    {
    this.state = state;
    initialThreadId = Environment.CurrentManagedThreadId;
    }

    bool IEnumerator.MoveNext()
    {
    DateTime day;
    switch (this.state)
    {
      case 0:
          // State is set to -1 while a step runs, so an exception partway through leaves the
          // enumerator finished rather than stuck on a repeat.
          this.state = -1;
          day = this.start;
          break;
      case 1:
          this.state = -1;
          // Each new slice begins on the day after the previous slice ended.
          day = sliceEnd.AddDays(1.0);
          break;
      default:
          return false;
    }

    // When start is later than end, the enumeration yields nothing at all.
    if (!(day <= end)) 
    {
      return false;
    }

    // Finds the first day of the next month and steps back one day. For example, a day of 15 March
    // gives 1 April, so monthEnd is 31 March; this works the same for February in leap years.
    DateTime nextMonth = new DateTime(day.Year, day.Month, 1).AddMonths(1);
    DateTime monthEnd = nextMonth.AddDays(-1.0);
    // Clamps to end, so for the range 15 Jan to 10 Mar the slices are 15–31 Jan, 1–29 Feb or 1–28
    // Feb, and 1–10 Mar.
    sliceEnd = ((monthEnd < end) ? monthEnd : end);
    current = Tuple.Create(day, sliceEnd);
    state = 1;

    return true;
    }
  }
}

internal sealed partial class DateQueries
{
  private sealed partial class DateEnumerator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
  {
    public DateEnumerator(int state)
    {
    this.state = state;
    initialThreadId = Environment.CurrentManagedThreadId;
    }

    bool IEnumerator.MoveNext()
    {
    switch (this.state)
    {
      case 0:
          this.state = -1;
          // Both bounds are parsed only on the first MoveNext, so a parse error surfaces at the
          // start of enumeration rather than when the enumerator is created.
          cursor = ParseDate(this.fromText);
          last = ParseDate(this.toText);
          break;
      case 1:
          this.state = -1;
          cursor = cursor.AddDays(1.0);
          break;
      default:
          return false;
    }

    // Both ends are inclusive: a range from one date to the same date yields exactly one string.
    if (!(cursor <= last)) 
    {
      return false;
    }

    // The invariant culture keeps the formatted date the same whatever the service's locale.
    current = cursor.ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
    state = 1;

    return true;
    }
  }

  private sealed partial class ChangeEnumerator : IEnumerable<LookupRequest>, IEnumerable, IEnumerator<LookupRequest>, IDisposable, IEnumerator
  {
    public ChangeEnumerator(int state)
    {
    this.state = state;
    initialThreadId = Environment.CurrentManagedThreadId;
    }

    bool IEnumerator.MoveNext()
    {
    DateTime day;
    switch (state)
    {
      case 0:
          state = -1;
          // Each emitted request holds its own slice in the same two fields.
          day = ParseDate(request.StartDate);
          end = ParseDate(request.EndDate);
          break;
      case 1:
          state = -1;
          day = sliceEnd.AddDays(1.0);
          break;
      default:
          return false;
    }

    if (!(day <= end)) 
    {
      return false;
    }

    // Month slicing works as in DateSliceRange: each slice runs to the end of its month or to the
    // range end, whichever comes first.
    DateTime nextMonth = new DateTime(day.Year, day.Month, 1).AddMonths(1);
    DateTime monthEnd = nextMonth.AddDays(-1.0);
    sliceEnd = ((monthEnd < end) ? monthEnd : end);
    current = new LookupRequest
    {
      StartDate = FormatDate(day),
      EndDate = FormatDate(sliceEnd),
      Items = request.Items,
      Note = request.Note
    };
    state = 1;

    return true;
    }
  }
}
