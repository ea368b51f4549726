// Stand-in for the NDesk.Options command line parser, which no registry serves. Only the members
// that the Upload Client and the Updater call: an OptionSet filled by a collection initializer,
// Parse and WriteOptionDescriptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace NDesk.Options
{
  public class OptionException : Exception
  {
    public OptionException(string message, string optionName) : base(message)
    {
      OptionName = optionName;
    }

    public string OptionName { get; private set; }
  }

  /// <summary>
  /// A prototype is a name followed by nothing (a flag), "=" (a value is required, inline or as
  /// the next argument) or ":" (a value is optional and only taken inline). Arguments start with
  /// "/", "-" or "--" and carry an inline value after "=" or ":". Names match exactly.
  /// </summary>
  public class OptionSet : IEnumerable
  {
    class Option
    {
      public string Name;
      public char Kind;
      public string Description;
      public Action<string> Action;
    }

    readonly List<Option> options = new List<Option>();

    public void Add(string prototype, string description, Action<string> action)
    {
      char last = prototype[prototype.Length - 1];
      bool hasValue = last == '=' || last == ':';
      options.Add(new Option
      {
        Name = hasValue ? prototype.Substring(0, prototype.Length - 1) : prototype,
        Kind = hasValue ? last : ' ',
        Description = description,
        Action = action
      });
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return options.GetEnumerator();
    }

    static readonly Regex argument = new Regex(@"^(--|-|/)([^=:]+)([=:](.*))?$", RegexOptions.Singleline);

    /// <summary>
    /// Runs the action of each recognised option in order and returns the arguments that are not
    /// options of this set.
    /// </summary>
    public List<string> Parse(IEnumerable<string> arguments)
    {
      var unprocessed = new List<string>();
      var list = new List<string>(arguments);
      for (int i = 0; i < list.Count; i++)
      {
        var match = argument.Match(list[i]);
        var option = match.Success ? options.Find(o => o.Name == match.Groups[2].Value) : null;
        if (option == null)
        {
          unprocessed.Add(list[i]);
          continue;
        }
        string value = match.Groups[3].Success ? match.Groups[4].Value : null;
        if (option.Kind == ' ')
        {
          if (value != null)
            throw new OptionException(string.Format("Option '{0}' takes no value.", list[i]), option.Name);
          value = option.Name;
        }
        else if (option.Kind == '=' && value == null)
        {
          if (i + 1 >= list.Count)
            throw new OptionException(string.Format("Missing required value for option '{0}'.", list[i]), option.Name);
          value = list[++i];
        }
        option.Action(value);
      }
      return unprocessed;
    }

    public void WriteOptionDescriptions(TextWriter output)
    {
      foreach (var option in options)
      {
        var valueName = Regex.Match(option.Description ?? "", @"\{([^}]*)\}").Groups[1].Value;
        if (valueName.Length == 0)
          valueName = "VALUE";
        var name = "/" + option.Name + (option.Kind == '=' ? "=" + valueName : option.Kind == ':' ? "[:" + valueName + "]" : "");
        output.WriteLine("  {0,-28} {1}", name, Regex.Replace(option.Description ?? "", @"\{([^}]*)\}", "$1"));
      }
    }
  }
}
