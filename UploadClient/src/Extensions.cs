using System;
using System.Collections.Generic;

namespace Valdavik
{
  public static class StringExtensions
  {
    /// <summary>
    /// The text as an int, or the default when it does not parse.
    /// </summary>
    public static int ToIntDef(this string text, int defaultValue)
    {
      int value;
      return int.TryParse(text?.Trim(), out value) ? value : defaultValue;
    }

    /// <summary>
    /// The text as a DateTime of the given kind, or the default when it does not parse.
    /// </summary>
    public static DateTime ToDateTimeDef(this string text, DateTime defaultValue, DateTimeKind kind)
    {
      DateTime value;
      return DateTime.TryParse(text, out value) ? DateTime.SpecifyKind(value, kind) : defaultValue;
    }

    /// <summary>
    /// The first letter of the text: empty for empty text, null for null.
    /// </summary>
    public static string Initial(this string text)
    {
      return text?.Substring(0, Math.Min(1, text.Length));
    }
  }

  public static class DictionaryExtensions
  {
    /// <summary>
    /// The value of the key, or the default when the key is absent.
    /// </summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
    {
      TValue value;
      return key != null && dictionary.TryGetValue(key, out value) ? value : defaultValue;
    }
  }
}
