/*
 * Contract for items that register named ETS parameters and initialise themselves.
 */
using Knx.Ets.Sdk.Project;

namespace Dali.DcaApp
{
    interface IEtsItem
    {
        ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter);
        void Init();
        void InitProperties();
    }
}
