using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Class providing the initialization entrypoint.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// The SDK AutoInitialize.cs from a new project should by default contain
        /// AutoInitialize using AccessWindowsAppSDK and UndockedRegFreeWinRTCS based on
        /// project type (PackagedWinUI vs UnpackagedWinUI).
        /// </summary>
        /// <remarks>
        /// The ModuleInitializer attribute specifies to execute the initializer when the
        /// assembly is first loaded. The initializer performs the following steps.
        ///   * Windows App SDK bootstrapping of the assembly's dependency definition object.
        /// </remarks>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // Bootstrapping runs first so the runtime is available before registration-free WinRT
            // activation is set up.
            Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS.AutoInitialize.AccessWindowsAppSDK();
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // If the Windows App SDK runtime cannot be bootstrapped, the process exits with the
            // failing HRESULT as its exit code, before any WinUI type is touched.
            if (!Bootstrap.TryInitialize((UInt32)65544, "", new PackageVersion(2251802953406742528), Options, out int hresult))
            {
                Environment.Exit(hresult);
            }
        }

        /// <summary>
        /// With this option, a failed match shows UI to the user before TryInitialize returns
        /// false.
        /// </summary>
        internal static Bootstrap.InitializeOptions Options => Bootstrap.InitializeOptions.OnNoMatch_ShowUI;
    }
}
