// Stand-in for the BioAPI framework's .NET interface: the biometric calls, served by the two
// installed stand-in BSPs. They share one template format: the SHA-256 digest of the sample.
// The fingerprint sensor is a file: each capture reads the file that BIOAPI_SENSOR names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BioAPI.framework.h_layer;

using BioAPI_RETURN = BioAPI.include.bioapi_type.BioAPI_RETURN;
using BioAPI_HANDLE = BioAPI.include.bioapi_type.BioAPI_HANDLE;
using BioAPI_BIR_HANDLE = BioAPI.include.bioapi_type.BioAPI_BIR_HANDLE;
using BioAPI_BIR_PURPOSE = BioAPI.include.bioapi_type.BioAPI_BIR_PURPOSE;
using BioAPI_BIR_HEADER = BioAPI.include.bioapi_type.BioAPI_BIR_HEADER;
using BioAPI_BIR_DATA_TYPE = BioAPI.include.bioapi_type.BioAPI_BIR_DATA_TYPE;
using BioAPI_BIR = BioAPI.include.bioapi_type.BioAPI_BIR;
using BioAPI_INPUT_BIR = BioAPI.include.bioapi_type.BioAPI_INPUT_BIR;
using BioAPI_INPUT_BIR_FORM = BioAPI.include.bioapi_type.BioAPI_INPUT_BIR_FORM;
using BioAPI_FAR = BioAPI.include.bioapi_type.BioAPI_FAR;
using BioAPI_FRR = BioAPI.include.bioapi_type.BioAPI_FRR;
using BioAPI_BOOL = BioAPI.include.bioapi_type.BioAPI_BOOL;
using BioAPI_BSP_SCHEMA = BioAPI.include.bioapi_schema.BioAPI_BSP_SCHEMA;

namespace BioAPI
{
    /// <summary>
    /// Serves the biometric calls from static state: capture, enroll and verify check that the
    /// module is attached and then read a sample. Results go into a process-wide table under
    /// handles numbered upward, and later calls find them by handle or take a full BIR. Module
    /// state comes from manage_interface, so BioAPI_Init, BioAPI_ModuleLoad and BioAPI_ModuleAttach
    /// must run first.
    /// </summary>
    public class bioapi_api
    {
        static readonly Dictionary<BioAPI_BIR_HANDLE, BioAPI_BIR> Birs = new Dictionary<BioAPI_BIR_HANDLE, BioAPI_BIR>();
        static int lastBirHandle;

        public static BioAPI_RETURN BioAPI_EnumModules(BioAPI_BSP_SCHEMA[] BspSchemaArray, uint ArraySize,
            ref uint ElementsNeeded, ref uint NumElementsReturned)
        {
            if (!manage_interface.Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            ElementsNeeded = (uint)manage_interface.InstalledBSPs.Length;
            NumElementsReturned = BspSchemaArray == null ? 0 : Math.Min(ElementsNeeded, Math.Min(ArraySize, (uint)BspSchemaArray.Length));
            for (int j = 0; j < NumElementsReturned; j++)
            {
                BioAPI_BSP_SCHEMA installed = manage_interface.InstalledBSPs[j];
                BspSchemaArray[j].ModuleId = installed.ModuleId;
                BspSchemaArray[j].Description = installed.Description;
                BspSchemaArray[j].Operations = installed.Operations;
            }
            return BioAPI_RETURN.BioAPI_OK;
        }

        /// <summary>
        /// Purpose and Timeout are ignored and AuditData is left as passed; the call returns at
        /// once with the file contents, where a device BSP waits for a finger up to the timeout.
        /// </summary>
        public static BioAPI_RETURN BioAPI_Capture(BioAPI_HANDLE ModuleHandle, BioAPI_BIR_PURPOSE Purpose,
            ref BioAPI_BIR_HANDLE CapturedBIR, int Timeout, ref BioAPI_BIR_HANDLE AuditData)
        {
            BioAPI_BIR sample;
            BioAPI_RETURN ret = CaptureSample(ModuleHandle, out sample);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                CapturedBIR = Store(sample);
            return ret;
        }

        public static BioAPI_RETURN BioAPI_Process(BioAPI_HANDLE ModuleHandle, BioAPI_INPUT_BIR CapturedBIR,
            ref BioAPI_BIR_HANDLE ProcessedBIR)
        {
            BioAPI_BIR sample = null;
            BioAPI_RETURN ret = CheckModule(ModuleHandle);
            if (ret == BioAPI_RETURN.BioAPI_OK && (manage_interface.Attached[ModuleHandle].Operations & 0x08) == 0)
                ret = BioAPI_RETURN.BioAPI_ERRCODE_FUNCTION_NOT_SUPPORTED;
            if (ret == BioAPI_RETURN.BioAPI_OK)
                ret = GetInputBir(CapturedBIR, out sample);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                ProcessedBIR = Store(ProcessSample(sample));
            return ret;
        }

        /// <summary>
        /// StoredTemplate and Payload are ignored, so no template is adapted and no payload is
        /// kept; one capture alone becomes the new template.
        /// </summary>
        public static BioAPI_RETURN BioAPI_Enroll(BioAPI_HANDLE ModuleHandle, BioAPI_BIR_PURPOSE Purpose,
            BioAPI_INPUT_BIR StoredTemplate, ref BioAPI_BIR_HANDLE NewTemplate, object Payload, int Timeout,
            ref BioAPI_BIR_HANDLE AuditData)
        {
            BioAPI_BIR sample;
            BioAPI_RETURN ret = CaptureSample(ModuleHandle, out sample);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                NewTemplate = Store(ProcessSample(sample));
            return ret;
        }

        /// <summary>
        /// MaxFRRRequested, FARPrecedence and Payload are ignored, and AdaptedBIR and FRRAchieved
        /// are left as passed.
        /// </summary>
        public static BioAPI_RETURN BioAPI_VerifyMatch(BioAPI_HANDLE ModuleHandle, ref BioAPI_FAR MaxFARRequested,
            ref BioAPI_FRR MaxFRRRequested, ref BioAPI_BOOL FARPrecedence, BioAPI_INPUT_BIR ProcessedBIR,
            BioAPI_INPUT_BIR StoredTemplate, ref BioAPI_BIR_HANDLE AdaptedBIR, ref BioAPI_BOOL Result,
            ref BioAPI_FAR FARAchieved, ref BioAPI_FRR FRRAchieved, object Payload)
        {
            BioAPI_BIR processed = null, template = null;
            BioAPI_RETURN ret = CheckModule(ModuleHandle);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                ret = GetInputBir(ProcessedBIR, out processed);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                ret = GetInputBir(StoredTemplate, out template);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                Match(processed, template, MaxFARRequested, ref Result, ref FARAchieved);
            return ret;
        }

        public static BioAPI_RETURN BioAPI_Verify(BioAPI_HANDLE ModuleHandle, ref BioAPI_FAR MaxFARRequested,
            ref BioAPI_FRR MaxFRRRequested, ref BioAPI_BOOL FARPrecedence, BioAPI_INPUT_BIR StoredTemplate,
            ref BioAPI_BIR_HANDLE AdaptedBIR, ref BioAPI_BOOL Result, ref BioAPI_FAR FARAchieved,
            ref BioAPI_FRR FRRAchieved, object Payload, int Timeout, ref BioAPI_BIR_HANDLE AuditData)
        {
            BioAPI_BIR sample, template = null;
            BioAPI_RETURN ret = CaptureSample(ModuleHandle, out sample);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                ret = GetInputBir(StoredTemplate, out template);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                Match(ProcessSample(sample), template, MaxFARRequested, ref Result, ref FARAchieved);
            return ret;
        }

        public static BioAPI_RETURN BioAPI_GetBIRFromHandle(BioAPI_HANDLE ModuleHandle, BioAPI_BIR_HANDLE BIRHandle,
            ref BioAPI_BIR BIR)
        {
            BioAPI_RETURN ret = CheckModule(ModuleHandle);
            if (ret == BioAPI_RETURN.BioAPI_OK && !Birs.TryGetValue(BIRHandle, out BIR))
                ret = BioAPI_RETURN.BioAPI_ERRCODE_INVALID_BIR_HANDLE;
            return ret;
        }

        public static BioAPI_RETURN BioAPI_GetHeaderFromHandle(BioAPI_HANDLE ModuleHandle, BioAPI_BIR_HANDLE BIRHandle,
            BioAPI_BIR_HEADER Header)
        {
            BioAPI_BIR bir = null;
            BioAPI_RETURN ret = BioAPI_GetBIRFromHandle(ModuleHandle, BIRHandle, ref bir);
            if (ret == BioAPI_RETURN.BioAPI_OK)
                Header.Type = bir.Header.Type;
            return ret;
        }

        static BioAPI_RETURN CheckModule(BioAPI_HANDLE ModuleHandle)
        {
            if (!manage_interface.Initialized)
                return BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED;
            return manage_interface.Attached.ContainsKey(ModuleHandle) ? BioAPI_RETURN.BioAPI_OK
                : BioAPI_RETURN.BioAPI_ERRCODE_INVALID_MODULE_HANDLE;
        }

        // The finger on the sensor: the bytes of the file that BIOAPI_SENSOR names
        static BioAPI_RETURN CaptureSample(BioAPI_HANDLE ModuleHandle, out BioAPI_BIR Sample)
        {
            Sample = null;
            BioAPI_RETURN ret = CheckModule(ModuleHandle);
            if (ret != BioAPI_RETURN.BioAPI_OK)
                return ret;
            string sensor = Environment.GetEnvironmentVariable("BIOAPI_SENSOR");
            byte[] data = sensor != null && File.Exists(sensor) ? File.ReadAllBytes(sensor) : new byte[0];
            if (data.Length == 0)
                return BioAPI_RETURN.BioAPI_ERRCODE_UNABLE_TO_CAPTURE;
            Sample = NewBir(BioAPI_BIR_DATA_TYPE.BioAPI_BIR_DATA_TYPE_INTERMEDIATE, data);
            return BioAPI_RETURN.BioAPI_OK;
        }

        static BioAPI_BIR ProcessSample(BioAPI_BIR Sample)
        {
            using (SHA256 sha = SHA256.Create())
                return NewBir(BioAPI_BIR_DATA_TYPE.BioAPI_BIR_DATA_TYPE_PROCESSED, sha.ComputeHash(Sample.BiometricData));
        }

        static BioAPI_BIR NewBir(BioAPI_BIR_DATA_TYPE Type, byte[] Data)
        {
            BioAPI_BIR bir = new BioAPI_BIR();
            bir.Header.Type = Type;
            bir.BiometricData = Data;
            return bir;
        }

        static BioAPI_BIR_HANDLE Store(BioAPI_BIR Bir)
        {
            BioAPI_BIR_HANDLE handle = (BioAPI_BIR_HANDLE)(++lastBirHandle);
            Birs.Add(handle, Bir);
            return handle;
        }

        static BioAPI_RETURN GetInputBir(BioAPI_INPUT_BIR Input, out BioAPI_BIR Bir)
        {
            Bir = null;
            if (Input != null && Input.Form == BioAPI_INPUT_BIR_FORM.BioAPI_BIR_HANDLE_INPUT)
                return Birs.TryGetValue(Input.InputBIR.BIRinBSP, out Bir) ? BioAPI_RETURN.BioAPI_OK
                    : BioAPI_RETURN.BioAPI_ERRCODE_INVALID_BIR_HANDLE;
            if (Input != null && Input.Form == BioAPI_INPUT_BIR_FORM.BioAPI_FULLBIR_INPUT)
                Bir = Input.InputBIR.BIR;
            return Bir == null || Bir.BiometricData == null ? BioAPI_RETURN.BioAPI_ERRCODE_INVALID_INPUT_BIR
                : BioAPI_RETURN.BioAPI_OK;
        }

        // FAR 0 for the same processed data, the largest FAR otherwise
        static void Match(BioAPI_BIR Processed, BioAPI_BIR Template, BioAPI_FAR MaxFARRequested,
            ref BioAPI_BOOL Result, ref BioAPI_FAR FARAchieved)
        {
            // Only byte-identical samples match, unlike a real fingerprint matcher, which accepts
            // two different presses of the same finger.
            FARAchieved = Processed.BiometricData.SequenceEqual(Template.BiometricData) ? 0 : (BioAPI_FAR)int.MaxValue;
            Result = FARAchieved <= MaxFARRequested ? BioAPI_BOOL.BioAPI_TRUE : BioAPI_BOOL.BioAPI_FALSE;
        }
    }
}
