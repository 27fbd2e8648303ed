using Knx.Ets.Sdk.Project;
using Knx.Ets.Sdk.Localization;

namespace Dali.DcaApp
{
    interface IEtsItem
    {
        ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter);
        void Init();
        void InitProperties();
    }
}
