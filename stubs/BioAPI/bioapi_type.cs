// Stand-in for the BioAPI framework's .NET interface: the types that the sample uses.
using System;

namespace BioAPI.include
{
    public class bioapi_type
    {
        public enum BioAPI_RETURN
        {
            BioAPI_OK = 0,
            BioAPI_ERRCODE_INTERNAL_ERROR,
            BioAPI_ERRCODE_NOT_INITIALIZED,
            BioAPI_ERRCODE_INCOMPATIBLE_VERSION,
            BioAPI_ERRCODE_INVALID_UUID,
            BioAPI_ERRCODE_MODULE_NOT_LOADED,
            BioAPI_ERRCODE_INVALID_MODULE_HANDLE,
            BioAPI_ERRCODE_INVALID_BIR_HANDLE,
            BioAPI_ERRCODE_INVALID_INPUT_BIR,
            BioAPI_ERRCODE_FUNCTION_NOT_SUPPORTED,
            BioAPI_ERRCODE_UNABLE_TO_CAPTURE
        }

        public enum BioAPI_HANDLE : uint { }
        public enum BioAPI_BIR_HANDLE : int { }
        public enum BioAPI_FAR : int { }
        public enum BioAPI_FRR : int { }

        public enum BioAPI_BOOL { BioAPI_FALSE = 0, BioAPI_TRUE = 1 }

        public enum BioAPI_BIR_PURPOSE
        {
            BioAPI_PURPOSE_VERIFY = 1,
            BioAPI_PURPOSE_ENROLL_FOR_VERIFICATION_ONLY = 3
        }

        public enum BioAPI_BIR_DATA_TYPE
        {
            BioAPI_BIR_DATA_TYPE_INTERMEDIATE = 2,
            BioAPI_BIR_DATA_TYPE_PROCESSED = 4
        }

        public enum BioAPI_INPUT_BIR_FORM
        {
            BioAPI_FULLBIR_INPUT = 1,
            BioAPI_BIR_HANDLE_INPUT = 2
        }

        public class BioAPI_VERSION
        {
            public byte Major, Minor;

            public BioAPI_VERSION(byte major, byte minor)
            {
                Major = major;
                Minor = minor;
            }
        }

        public class BioAPI_UUID
        {
            public readonly Guid Value;

            public BioAPI_UUID(Guid value)
            {
                Value = value;
            }
        }

        [Serializable]
        public class BioAPI_BIR_HEADER
        {
            public BioAPI_BIR_DATA_TYPE Type;
        }

        [Serializable]
        public class BioAPI_BIR
        {
            public BioAPI_BIR_HEADER Header = new BioAPI_BIR_HEADER();
            public byte[] BiometricData;
        }

        public struct BioAPI_INPUT_BIR_UNION
        {
            public BioAPI_BIR_HANDLE BIRinBSP;
            public BioAPI_BIR BIR;
        }

        public class BioAPI_INPUT_BIR
        {
            public BioAPI_INPUT_BIR_FORM Form;
            public BioAPI_INPUT_BIR_UNION InputBIR;
        }
    }

    public class bioapi_schema
    {
        public class BioAPI_BSP_SCHEMA
        {
            public Guid ModuleId;
            public string Description;
            public uint Operations;
        }
    }
}
