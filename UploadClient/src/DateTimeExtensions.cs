using System;
using System.Linq;

namespace Valdavik
{
  /// <summary>
  /// If a date is time is provided in the messages and that time is in local (zone) time then call this to convert
  /// the zone time (such as EST) to UTC time. This allows the time values in messages to always be in UTC or GMT.
  /// Customers are assumed to in the US and EST format.
  /// </summary>
  public static class DateTimeExtensions
  {
    /// <summary>
    /// Assignable so callers can substitute the clock.
    /// </summary>
    public static Func<DateTime> GetDateTimeNow = () => DateTime.Now;

    /// <summary>
    /// Given a DateTime in EST (this) convert it to UTC. Use the existing system timezone instead of a hardcoded value of "Eastern Standard Time".
    /// </summary>
    /// <param name="dateTime"></param>
    /// <returns></returns>
    public static DateTime FromZoneTimeToUniversalTime(this DateTime dateTime)
    {
      return FromZoneTimeToUniversalTimeFunc(dateTime);
    }

    /// <summary>
    /// Assignable for substitution. ToUniversalTime uses the machine's time zone, treats
    /// Unspecified as local, and leaves Utc values unchanged.
    /// </summary>
    public static Func<DateTime, DateTime> FromZoneTimeToUniversalTimeFunc = (dateTime) =>
    {
      return dateTime.ToUniversalTime();
    };

    public static int GetAge(this DateTime birthDate)
    {
      // Measured against the local date; the time of day is ignored.
      return birthDate.GetAge(DateTime.Today);
    }

    /// <summary>
    /// Adapted from: https://stackoverflow.com/a/2513868
    /// </summary>
    /// <param name="birthDate"></param>
    /// <param name="dateAgeIsChecked"></param>
    /// <returns></returns>
    public static int GetAge(this DateTime birthDate, DateTime dateAgeIsChecked)
    {
      var age = dateAgeIsChecked.Year - birthDate.Year;
      // Subtract one if the birthday has not yet come this year. For example, born on 15 June and
      // checked on 14 June thirty years later gives 29. A 29 February birthday counts from 1 March
      // in non-leap years.
      if (dateAgeIsChecked.Month < birthDate.Month || (dateAgeIsChecked.Month == birthDate.Month && dateAgeIsChecked.Day < birthDate.Day)) age--;
      return age;
    }
  }
}
