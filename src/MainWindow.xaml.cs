/*
 * Sets the UI culture from the installed UI culture before the window is built, so localized
 * resources load in that language. It then titles the window with the localized caption plus the
 * running assembly's major.minor.build version. Closing this window shuts down the whole
 * application.
 */
using System.Windows;

namespace Manager
{
    /// <summary>
    /// Manager window
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            #region Selecting Language
            System.Globalization.CultureInfo appCulture = System.Globalization.CultureInfo.InstalledUICulture;
            // Must run before the caption lookup and InitializeComponent so resource strings
            // resolve in this culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(appCulture.Name);
            #endregion

            #region Update Version Number
            Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null) { this.Title = global::Manager.Resources.Languages.Language.Caption_MainWindow + $" {version.Major}.{version.Minor}.{version.Build}"; }
            #endregion

            InitializeComponent();
        }
       
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Ends the application explicitly, so any other open windows close with it.
            Application.Current.Shutdown();
        }
    }
}
