/*
 * Attribute holding one DisplayName text, set by name where it is applied.
 */
using Microsoft.Win32;
using System;
using OpenDentBusiness;
using Valdavik;
using System.Security.Permissions;
using System.Security;

namespace Valdavik
{
  public class IntegrationDllLoaderAttribute : Attribute
  {
    public string DisplayName { get; set; }
  }
}
