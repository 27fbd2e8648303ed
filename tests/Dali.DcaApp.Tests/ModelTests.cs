/*
 * Tests the model helpers: the ETSParameters map, which files parameters under a short,
 * case-insensitive name and forwards their changes; the byte packing of device commands and time
 * templates; brightness scaling into colour properties; and enum texts that switch to a loaded
 * language dictionary.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Dali.DcaApp.Scenes;
using Dali.DcaApp.Templates;
using Dali.Localization;
using Knx.Ets.Sdk.Project;
using WpfColorPicker.Base;
using Xunit;

namespace Dali.DcaApp.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ParametersAreMappedByTheirShortNameAndForwardChanges()
        {
            var lMap = new ETSParameters();
            var lName = new ParameterInstanceRef("M-1_MD-1_P-1-0", "DCE1-ECG-Name", "Hall");
            // Add returns null for a new name; a second parameter that differs only in its DCE
            // prefix maps to the same short name, and Add returns the kept entry instead.
            Assert.Null(lMap.Add(null, lName));
            Assert.Same(lName, lMap["NAME"]);
            Assert.Same(lName, lMap.Add(null, new ParameterInstanceRef("M-1_MD-1_P-1-1", "DCE2-ECG-Name", "Other")));
            Assert.Equal(1, lMap.Count);
            Assert.Null(lMap["colourrgb"]);

            ValueChangedEventArgs lChanged = null;
            lMap.OnPropertyChanged += (sender, e) => { lChanged = e; return true; };
            lName.Value = "Kitchen";
            Assert.Same(lName, lChanged.Parameter);

            lChanged = null;
            // Clear also detaches the map from the parameters' PropertyChanged, so later changes
            // are no longer forwarded.
            lMap.Clear();
            lName.Value = "Cellar";
            Assert.Null(lChanged);
            lMap["ColourRGB"] = lName;
            Assert.Same(lName, lMap["colourrgb"]);

            Assert.Contains("Type", ETSParameters.GetAffectedProperties(ETSParameters.NORM_PARAM_ECGTYPE));
            Assert.Contains("InitColor", ETSParameters.GetAffectedProperties(ETSParameters.NORM_PARAM_COLORRGB));
            Assert.Empty(ETSParameters.GetAffectedProperties("unknown"));
        }

        [Fact]
        public void CommandsArePackedAsTheDeviceReadsThem()
        {
            var lCommand = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.PluginSync, Param1 = 3, Param2 = 4 };
            // PluginSync is command byte 24, the value the in-memory DeviceManagement reacts to by
            // copying the commissioning sync table into the ECG properties.
            Assert.Equal(new byte[] { 24, 3, 4 }, Utils.ToByteArray(lCommand));

            var lTemplate = new ETSParameters.TemplateProp { ID = 2, FuncNumber = (byte)TplFunc.SetValue, Hour = 23, Minute = 59, Mode = (byte)TplMode.Controlled, Overwritable = true };
            Assert.Equal(23, lTemplate.Hour);
            Assert.Equal(59, lTemplate.Minute);
            Assert.Equal(2, lTemplate.Mode);
            Assert.True(lTemplate.Overwritable);
            // ID and function lead the ten bytes; Hour, Minute, Mode and Overwritable share the
            // last two, so the steps below check that setting one keeps the others.
            Assert.Equal(new byte[] { 2, 1, 0, 0, 0, 0, 0, 0, 0xF7, 0xA3 }, Utils.ToByteArray(lTemplate));

            lTemplate.Overwritable = false;
            lTemplate.Mode = (byte)TplMode.Enabled;
            // 0x43 has three set bits and 59 needs five, so MM cannot hold the whole minute; part
            // of it lives in the other byte.
            Assert.Equal(0x43, lTemplate.MM);
            Assert.Equal(59, lTemplate.Minute);

            lTemplate.Overwritable = true;
            lTemplate.Minute = 30;
            Assert.True(lTemplate.Overwritable);
            Assert.Equal(30, lTemplate.Minute);
            Assert.Equal(1, lTemplate.Mode);
        }

        [Fact]
        public void BrightnessIsScaledUnlessTheValueIsAScene()
        {
            var lValue = new ColorValue(ColorValueType.NoColor, ColorValueType.NoColor) { ScaleVal = 50 };
            // A plain value's 50 becomes 128 on the byte scale; with the scene flag set, the 50
            // passes through unscaled.
            Assert.Equal(128, Utils.ColorToProperty(lValue).Scale);
            Assert.Equal(50, Utils.ColorToProperty(lValue, true).Scale);
            Assert.Equal(new byte[] { 128, 0, 0, 0 }, Utils.ColorToBytes(lValue));
        }

        [Fact]
        public void EnumTextsComeFromTheDictionaryElseFromTheirConverter()
        {
            Assert.Equal("Colour Temperature", TplFunc.ColourTemp.ToText());
            Assert.Equal("50%", ItemValueEnum.Percent50.ToText());
            Assert.Equal("Colour Temperature", Utils.GetEnumDescription(TplFunc.ColourTemp));

            string lFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlLangDictionary).Assembly.Location), XmlLangDictionary.FOLDER);
            Directory.CreateDirectory(lFolder);
            // The French dictionary is written into the folder beside the assembly that the loader
            // reads, so no file has to ship with the test.
            File.WriteAllText(Path.Combine(lFolder, "fr.xml"), "<Dictionary><Text Key=\"TPLFUNC_ITEM_COLOURTEMP\">Température</Text></Dictionary>");
            try
            {
                LanguageContext.Instance.SetFactory(XmlLangDictionary.LoadDictionary).Culture = new CultureInfo("fr-FR");
                Assert.Equal("Température", Utils.GetEnumDescription(TplFunc.ColourTemp));
                Assert.Equal("fallback", XmlLangDictionary.Get("NO_SUCH_KEY", "fallback"));
            }
            finally
            {
                // Culture and file are reset in finally, so a failed assertion cannot leave French
                // texts to later tests.
                LanguageContext.Instance.Culture = CultureInfo.InvariantCulture;
                File.Delete(Path.Combine(lFolder, "fr.xml"));
            }
            Assert.Equal("Colour Temperature", Utils.GetEnumDescription(TplFunc.ColourTemp));
        }
    }
}
