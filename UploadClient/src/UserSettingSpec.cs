using System;

namespace Valdavik
{
  /// <summary>
  /// A setting that the Setup Wizard asks for and saves under the Upload Client key.
  /// </summary>
  public class UserSettingSpec
  {
    public UserSettingSpec(string registryName, string displayText, Type settingType, object defaultValue)
    {
      RegistryName = registryName;
      DisplayText = displayText;
      SettingType = settingType;
      DefaultValue = defaultValue;
    }

    public string RegistryName { get; private set; }
    public string DisplayText { get; private set; }
    public Type SettingType { get; private set; }
    public object DefaultValue { get; private set; }
  }
}
