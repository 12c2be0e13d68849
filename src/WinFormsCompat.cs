namespace System.Windows.Forms;

/// <summary>
/// The two WinForms members that the program calls and that exist only from .NET Core 3.0 on. On
/// .NET Framework 4.8 DPI awareness and the folder dialog's title are the framework's own, so
/// these change nothing.
/// </summary>
public enum HighDpiMode
{
    SystemAware
}

static class WinFormsCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}
