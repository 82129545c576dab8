/*
 * Holds an automatic jump-list destination paired with a timestamp, both fixed at construction and
 * exposed read-only.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
  public class AutomaticDestinationWithTimestamp
  {
    private readonly AutomaticDestination mAutomaticDestination;
    private readonly DateTime mTimestamp;

    public AutomaticDestination AutomaticDestination
    {
      get
      {
        return this.mAutomaticDestination;
      }
    }

    public DateTime Timestamp
    {
      get
      {
        return this.mTimestamp;
      }
    }

    /// <summary>
    /// Stores both values as given, with no null check on the destination.
    /// </summary>
    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
      this.mAutomaticDestination = automaticDestination;
      this.mTimestamp = timestamp;
    }
  }
}
