// Stand-in for the BioAPI framework's .NET interface: framework start and stop, and the loading
// and attaching of its two installed stand-in BSPs.
using System;
using System.Collections.Generic;

using BioAPI_RETURN = BioAPI.include.bioapi_type.BioAPI_RETURN;
using BioAPI_HANDLE = BioAPI.include.bioapi_type.BioAPI_HANDLE;
using BioAPI_VERSION = BioAPI.include.bioapi_type.BioAPI_VERSION;
using BioAPI_UUID = BioAPI.include.bioapi_type.BioAPI_UUID;
using BioAPI_BSP_SCHEMA = BioAPI.include.bioapi_schema.BioAPI_BSP_SCHEMA;

namespace BioAPI.framework.h_layer
{
    /// <summary>
    /// Keeps the framework state that the biometric calls consult. BioAPI_Init sets a flag,
    /// BioAPI_ModuleLoad records the UUID of an installed BSP, and BioAPI_ModuleAttach, allowed
    /// only after a load, maps a new upward-numbered handle to that BSP's schema. BioAPI_Terminate
    /// clears the flag and both tables.
    /// </summary>
    public class manage_interface
    {
        // Bit 0x08 of Operations: the BSP captures, processes and matches in separate calls
        internal static readonly BioAPI_BSP_SCHEMA[] InstalledBSPs = {
            new BioAPI_BSP_SCHEMA { ModuleId = new Guid("5b1e7d2a-0c41-4e8e-9a53-1f0b6c2d8e01"),
                Description = "Stand-in BSP (process apart)", Operations = 0x0F },
            new BioAPI_BSP_SCHEMA { ModuleId = new Guid("5b1e7d2a-0c41-4e8e-9a53-1f0b6c2d8e02"),
                Description = "Stand-in BSP (integrated verify)", Operations = 0x07 }
        };

        internal static bool Initialized;
        static readonly List<Guid> Loaded = new List<Guid>();
        internal static readonly Dictionary<BioAPI_HANDLE, BioAPI_BSP_SCHEMA> Attached =
            new Dictionary<BioAPI_HANDLE, BioAPI_BSP_SCHEMA>();
        static uint lastHandle;

        public static BioAPI_RETURN BioAPI_Init(BioAPI_VERSION Version, uint Reserved1,
            object Reserved2, uint Reserved3, object Reserved4)
        {
            if (Version == null || Version.Major != 1 || Version.Minor != 10)
                return BioAPI_RETURN.BioAPI_ERRCODE_INCOMPATIBLE_VERSION;
            Initialized = true;
            return BioAPI_RETURN.BioAPI_OK;
        }

        public static BioAPI_RETURN BioAPI_Terminate()
        {
            if (!Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            Initialized = false;
            Loaded.Clear();
            Attached.Clear();
            return BioAPI_RETURN.BioAPI_OK;
        }

        /// <summary>
        /// AppNotifyCallback is never stored, so no module events are ever sent to the application.
        /// </summary>
        public static BioAPI_RETURN BioAPI_ModuleLoad(BioAPI_UUID BSPUuid, uint Reserved,
            object AppNotifyCallback, object AppNotifyCallbackCtx)
        {
            if (!Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            if (FindInstalled(BSPUuid) == null)
                return BioAPI_RETURN.BioAPI_ERRCODE_INVALID_UUID;
            Loaded.Add(BSPUuid.Value);
            return BioAPI_RETURN.BioAPI_OK;
        }

        public static BioAPI_RETURN BioAPI_ModuleUnload(BioAPI_UUID BSPUuid,
            object AppNotifyCallback, object AppNotifyCallbackCtx)
        {
            if (!Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            if (BSPUuid == null || !Loaded.Remove(BSPUuid.Value))
                return BioAPI_RETURN.BioAPI_ERRCODE_INVALID_UUID;
            return BioAPI_RETURN.BioAPI_OK;
        }

        public static BioAPI_RETURN BioAPI_ModuleAttach(BioAPI_UUID BSPUuid,
            BioAPI_VERSION Version, object MemoryFuncs, uint DeviceID, uint Reserved1, uint Reserved2,
            uint Reserved3, object FunctionTable, uint NumFunctionTable, object Reserved4,
            ref BioAPI_HANDLE NewModuleHandle)
        {
            if (!Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            BioAPI_BSP_SCHEMA bsp = FindInstalled(BSPUuid);
            if (bsp == null)
                return BioAPI_RETURN.BioAPI_ERRCODE_INVALID_UUID;
            if (!Loaded.Contains(bsp.ModuleId))
                return BioAPI_RETURN.BioAPI_ERRCODE_MODULE_NOT_LOADED;
            NewModuleHandle = (BioAPI_HANDLE)(++lastHandle);
            Attached.Add(NewModuleHandle, bsp);
            return BioAPI_RETURN.BioAPI_OK;
        }

        public static BioAPI_RETURN BioAPI_ModuleDetach(BioAPI_HANDLE ModuleHandle)
        {
            if (!Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            if (!Attached.Remove(ModuleHandle))
                return BioAPI_RETURN.BioAPI_ERRCODE_INVALID_MODULE_HANDLE;
            return BioAPI_RETURN.BioAPI_OK;
        }

        static BioAPI_BSP_SCHEMA FindInstalled(BioAPI_UUID BSPUuid)
        {
            if (BSPUuid != null)
                foreach (BioAPI_BSP_SCHEMA bsp in InstalledBSPs)
                    if (bsp.ModuleId == BSPUuid.Value)
                        return bsp;
            return null;
        }
    }
}

namespace BioAPI.framework.bioapi_util
{
    public class memfuncs
    {
        // Memory is the garbage collector's here: the table holds no functions
        public static readonly object BioAPIMemoryFuncs = new object();
    }
}
