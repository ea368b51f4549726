using System;
using System.Data;

namespace Valdavik
{
  public static class DataRowExtensions
  {
    /// <summary>
    /// Get the field as a DateTime, returns DateTime.MinValue if the field is empty.
    /// </summary>
    /// <param name="row"></param>
    /// <param name="fieldName"></param>
    /// <param name="kind"></param>
    /// <returns></returns>
    public static DateTime FieldAsDateTime(this DataRow row, string fieldName, DateTimeKind kind = DateTimeKind.Local)
    {
      // The field must hold a string. null or DBNull gives MinValue. DateTime.Parse uses the
      // current culture and throws on bad text. SpecifyKind only relabels the kind and does not
      // convert the time.
      return DateTime.SpecifyKind(row.Field<string>(fieldName) != null ? DateTime.Parse(row.Field<string>(fieldName)) : DateTime.MinValue, kind);
    }

    /// <summary>
    /// Vendor databases typically only store a date, not a datetime. If the field holds a date (not DateTime.MinValue)
    /// then convert it to noon.
    /// </summary>
    /// <param name="row"></param>
    /// <param name="fieldName"></param>
    /// <param name="kind"></param>
    /// <returns></returns>
    public static DateTime DateFieldAsBestEstimateDateTime(this DataRow row, string fieldName, DateTimeKind kind = DateTimeKind.Local)
    {
      var dateTime = row.FieldAsDateTime(fieldName, kind);
      // MinValue stays as the "no date" marker. Midnight becomes 12:00 the same day, so a zone
      // shift of up to 11 hours keeps the calendar date.
      if (dateTime > DateTime.MinValue) 
      {
        dateTime = dateTime.AddHours(12);
      }
      return dateTime;
    }
  }
}
