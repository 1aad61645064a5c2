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
