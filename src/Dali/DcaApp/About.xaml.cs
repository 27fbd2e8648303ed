using System.Windows;
using System.Reflection;

namespace Dali.DcaApp
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(About_Loaded);
            
        }

        void About_Loaded(object sender, RoutedEventArgs e)
        {
            // GetExecutingAssembly gives the assembly holding this window's code, so the shown
            // details are those of this add-in.
            Assembly asm = Assembly.GetExecutingAssembly();
            textVersion.Text = "Version: " + asm.GetName().Version.ToString();
            
            // Each attribute is applied only when present; where one is missing, the text defined
            // in the XAML stays as it is.
            object[] oAttributes = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            if ((oAttributes != null) && (oAttributes.Length > 0)) textCompany.Text = (oAttributes[0] as AssemblyCompanyAttribute).Company;
            oAttributes = asm.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if ((oAttributes != null) && (oAttributes.Length > 0)) textName.Text = (oAttributes[0] as AssemblyProductAttribute).Product;
            oAttributes = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if ((oAttributes != null) && (oAttributes.Length > 0)) this.Title = (oAttributes[0] as AssemblyTitleAttribute).Title;
            oAttributes = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if ((oAttributes != null) && (oAttributes.Length > 0)) textCopyright.Text = "Copyright: " + (oAttributes[0] as AssemblyCopyrightAttribute).Copyright;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
