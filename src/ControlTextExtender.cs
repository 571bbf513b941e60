/*
 * Lets the designer attach a resource key to each control and keeps the pairs in a table. On
 * EndInit it sets the text of every keyed control from the string resources in the current UI
 * culture, turning literal backslash-n pairs into line breaks.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using MPatchrInstaller.Properties;

[ProvideProperty("ResourceKey", typeof (Control))]
public class ControlTextExtender : Component, IExtenderProvider, ISupportInitialize
{
  /// <summary>
  /// Maps each control to its resource key; a control with no key has no entry.
  /// </summary>
  private Hashtable Controls;

  public ControlTextExtender()
  {
    Controls = new Hashtable();
  }

  public bool CanExtend(object extendee)
  {
    if (extendee is Control)
      return true;

    return false;
  }

  public string GetResourceKey(Control control)
  {
    return Controls[control] as string;
  }

  public void SetResourceKey(Control control, string key)
  {
    if (string.IsNullOrEmpty(key))
    {
      Controls.Remove(control);
    }
    else
    {
      Controls[control] = key;
    }
  }

  public void BeginInit()
  {
  }

  public void EndInit()
  {
    if (DesignMode) return;

    var resourceManager = strings.ResourceManager;

    foreach (Control control in Controls.Keys)
    {
      var text = resourceManager.GetString(Controls[control] as string,Thread.CurrentThread.CurrentUICulture);
      control.Text = text.Replace("\\n","\n");
    }
  }
}
