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
            this.Loaded += new RoutedEventHandler(AboutDALI_cs_Loaded);
            
        }

        void AboutDALI_cs_Loaded(object sender, RoutedEventArgs e)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            textVersion.Text = "Version: " + asm.GetName().Version.ToString();
            
            object[] oCompany = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            if ((oCompany != null) && (oCompany.Length > 0)) textCompany.Text = (oCompany[0] as AssemblyCompanyAttribute).Company;
            oCompany = asm.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if ((oCompany != null) && (oCompany.Length > 0)) textName.Text = (oCompany[0] as AssemblyProductAttribute).Product;
            oCompany = asm.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if ((oCompany != null) && (oCompany.Length > 0)) this.Title = (oCompany[0] as AssemblyTitleAttribute).Title;
            oCompany = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if ((oCompany != null) && (oCompany.Length > 0)) textCopyright.Text = "Copyright: " + (oCompany[0] as AssemblyCopyrightAttribute).Copyright;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
