/*
 * Holds the application-wide settings groups as one lazily created singleton whose private
 * constructor builds each group once, in the order the properties are declared.
 */
using System;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System.Windows.Input;
using Color = Eto.Drawing.Color;
using Cursors = System.Windows.Input.Cursors;


namespace UI {
  public  sealed class Settings {
    public Colors Colors { get; }
    public Fonts Fonts { get; }
    public Icons Icons { get; }
    public General General { get; }
    public Events Events { get; }
    public Gradients Gradients { get; }
    public Delegates Delegates { get; }
    /// <summary>
    /// ExecutionAndPublication lets only one thread run the constructor; every caller of Instance
    /// gets that same object.
    /// </summary>
    private static readonly Lazy<Settings> _instance = new Lazy<Settings>(() => new Settings(), 
      System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    public static Settings Instance => _instance.Value;

    private Settings() {
      Colors = new Colors();
      Fonts = new Fonts();
      Icons = new Icons();
      General = new General();
      Events = new Events();
      Gradients = new Gradients();
      Delegates = new Delegates();
    }

    public void LoadSettings() {

    }

    public void SaveSettings() {

    }
  }
}
