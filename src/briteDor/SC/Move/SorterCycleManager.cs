/*
 * Defines a holder that pairs a module name with an error message, plus a manager class with only
 * an empty constructor.
 */
using System.Collections.Concurrent;
using Aitex.Core.RT.SCCore;
using System.Diagnostics;
using Aitex.Core.Util;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.Common.DeviceData;
using Aitex.Sorter.Common;
using Aitex.Core.RT.Log;
using static Aitex.Sorter.Common.ProcessModuleCollection;
using static Aitex.Sorter.Common.ProcessJobCollection;
using Aitex.Core.RT.Event;

public class MoveErrorArgument
{
    public string ErrorModule;

    public string ErrorMessage;

    /// <summary>
    /// Stores both strings as given, null included, without validation.
    /// </summary>
    public MoveErrorArgument(string module, string message)
    {
        ErrorModule = module;
        ErrorMessage = message;
    }
}
public class SorterCycleManager
{ 
    /// <summary>
    /// Sorter cycle manager
    /// </summary>
    public SorterCycleManager(){

    }
}
