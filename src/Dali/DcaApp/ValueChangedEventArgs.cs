/*
 * Event data carrying the project parameter whose value changed, set once at construction.
 */
using System;

using Knx.Ets.Sdk.Project;

namespace Dali.DcaApp
{
  public class ValueChangedEventArgs : EventArgs
  {
    public ValueChangedEventArgs(ParameterInstanceRef theParameter)
    {
      Parameter = theParameter;
    }

    public ParameterInstanceRef Parameter
    {
      get;
      private set;
    }
  }
}
