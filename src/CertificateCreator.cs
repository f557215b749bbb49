/*
 * Creates a self-signed RSA certificate through the native CryptoAPI and certificate store
 * functions, adds it to a "My" system store, and returns it as an X509Certificate2.
 * CreateSelfSignCertificate runs the steps in a fixed order: it makes a new machine key container,
 * generates a key pair in it, has crypt32 build and sign the certificate, adds it to the store,
 * and attaches the container details as the key-provider property. It then polls the store until
 * the certificate can be read back. The nested Safe*Handle classes own each native handle so that
 * every finally block can release it in reverse order of acquisition. FindCert, FindCerts and
 * ListCertificates read the store through the managed X509Store API.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IxdeDor
{
    public sealed class CertificateCreator
    {
        /// <summary>
        /// CryptAcquireContext flag that creates the named key container. The call fails if a
        /// container with that name already exists.
        /// </summary>
        private const int CRYPT_NEWKEYSET = 0x00000008;
        /// <summary>
        /// Stores the key container at machine level rather than in the calling user's profile.
        /// </summary>
        private const int CRYPT_MACHINE_KEYSET = 0x00000020;

        /// <summary>
        /// These values are passed unchanged as the dwFlags of CertOpenStore, where they choose the
        /// user or machine system store. CreateSelfSignCertificate also maps them onto
        /// StoreLocation to read the store back.
        /// </summary>
        public enum CertStoreLocations
        {
            CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000,
            CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x00020000
        }

        /// <summary>
        /// Key spec for the generated pair. CryptGenKey and keyProvInfo.dwKeySpec both use it, so
        /// the certificate's key link names the same key that was generated.
        /// </summary>
        private const uint AT_KEYEXCHANGE = 1;
        private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        /// <summary>
        /// Add disposition for CertAddCertificateContextToStore. If a matching certificate is
        /// already in the store, it is replaced rather than the call failing.
        /// </summary>
        private const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;
        /// <summary>
        /// Numeric id of the system-store provider. CertOpenStore receives it as a pointer-sized
        /// value in place of a provider name string, and this provider reads pvPara as a Unicode
        /// store name.
        /// </summary>
        private const uint CERT_STORE_PROV_SYSTEM = 10;
        private const uint CRYPT_EXPORTABLE = 0x00000001;
        private const uint PROV_RSA_FULL = 1;
        private const uint PROV_SSL = 6;
        private const uint PROV_RSA_AES = 24;
        /// <summary>
        /// Stops the provider from showing any UI. Without it, a call that needs user input fails
        /// instead of prompting.
        /// </summary>
        private const uint CRYPT_SILENT = 0x00000040;

        /// <summary>
        /// Signature algorithm OIDs for RSA with SHA-256, SHA-1 and SHA-512. Only the first two are
        /// selected, depending on MELRADEX_IsWin7.
        /// </summary>
        private const string szOID_RSA_SHA256RSA = "1.2.840.113549.1.1.11";
        private const string szOID_RSA_SHA1RSA = "1.2.840.113549.1.1.5";
        private const string szOID_RSA_SHA512RSA = "1.2.840.113549.1.1.13";

        /// <summary>
        /// Provider names matched with PROV_RSA_AES and PROV_RSA_FULL. The pair chosen for
        /// CryptAcquireContext must be the same pair written into keyProvInfo, or the certificate's
        /// key link would point at a provider that does not hold the container.
        /// </summary>
        private const string MS_ENH_RSA_AES_PROV = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        private const string MS_STRONG_PROV = "Microsoft Strong Cryptographic Provider";

        /// <summary>
        /// Owns a CryptoAPI provider handle. base(true) marks the handle as owned, so ReleaseHandle
        /// runs once, when the object is disposed or finalized.
        /// </summary>
        internal sealed class SafeCryptProvHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            static extern bool CryptReleaseContext(IntPtr hCryptProv, uint dwFlags);

            /// <summary>
            /// Parameterless constructor used by the interop marshaller when it fills the out
            /// parameter of CryptAcquireContext.
            /// </summary>
            SafeCryptProvHandle()
                : base(true)
            {
            }

            internal SafeCryptProvHandle(IntPtr handle)
                : base(true)
            {
                this.SetHandle(handle);
            }

            /// <summary>
            /// Called only for a handle that is not zero or minus one. It releases the provider
            /// context, while the key container it opened stays on disk.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                return CryptReleaseContext(this.handle, 0);
            }

            /// <summary>
            /// Wraps zero, so IsInvalid is true and disposing the wrapper calls no native function.
            /// </summary>
            internal static SafeCryptProvHandle InvalidHandle
            {
                get
                {
                    return new SafeCryptProvHandle(IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Owns a PCCERT_CONTEXT returned by CertCreateSelfSignCertificate or
        /// CertAddCertificateContextToStore, and frees it with CertFreeCertificateContext.
        /// </summary>
        private sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext", SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            static extern bool CertFreeCertificateContext(IntPtr pCertContext);

            /// <summary>
            /// Needed by the marshaller for P/Invoke signatures that return this type or use it as
            /// an out parameter.
            /// </summary>
            SafeCertContextHandle()
                : base(true)
            {
            }

            internal SafeCertContextHandle(IntPtr handle)
                : base(true)
            {
                this.SetHandle(handle);
            }

            protected override bool ReleaseHandle()
            {
                return CertFreeCertificateContext(this.handle);
            }

            internal static SafeCertContextHandle InvalidHandle
            {
                get
                {
                    return new SafeCertContextHandle(IntPtr.Zero);
                }
            }

            /// <summary>
            /// Copies the native CERT_CONTEXT fields into a managed struct. The pointers inside it
            /// still refer to memory owned by this handle, so they may be read only while the
            /// handle is alive.
            /// </summary>
            public CERT_CONTEXT ToStructure()
            {
                // A zero or minus-one handle has no context behind it. Reading through it would
                // access invalid memory, so the method throws InvalidOperationException instead.
                if (this.IsInvalid)
                {
                    throw new InvalidOperationException("SafeCertContextHandle Is Invalid");
                }

                return (CERT_CONTEXT)Marshal.PtrToStructure(
                    this.handle, typeof(CERT_CONTEXT));
            }
        }

        /// <summary>
        /// Owns a key handle from CryptGenKey. CryptDestroyKey frees only the handle; the key pair
        /// stays in its container.
        /// </summary>
        private sealed class SafeCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("advapi32.dll", EntryPoint = "CryptDestroyKey", SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            static extern bool CryptDestroyKey(IntPtr hKey);

            SafeCryptKeyHandle()
                : base(true)
            {
            }

            internal SafeCryptKeyHandle(IntPtr handle)
                : base(true)
            {
                this.SetHandle(handle);
            }

            protected override bool ReleaseHandle()
            {
                return CryptDestroyKey(this.handle);
            }

            internal static SafeCertContextHandle InvalidHandle
            {
                get
                {
                    return new SafeCertContextHandle(IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Owns a store handle from CertOpenStore. Closing it with flags 0 leaves any certificate
        /// contexts taken from the store usable until they are freed on their own.
        /// </summary>
        private sealed class SafeCertStoreHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

            SafeCertStoreHandle()
                : base(true)
            {
            }

            internal SafeCertStoreHandle(IntPtr handle)
                : base(true)
            {
                this.SetHandle(handle);
            }

            protected override bool ReleaseHandle()
            {
                return CertCloseStore(this.handle, 0);
            }

            internal static SafeCertStoreHandle InvalidHandle
            {
                get
                {
                    return new SafeCertStoreHandle(IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Managed mirror of the native SYSTEMTIME: eight 16-bit fields whose declared order must
        /// match the native order, because the struct is passed by reference as the certificate's
        /// validity start and end.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SYSTEMTIME
        {

            public Int16 wYear; //SYSTEMTIME Struct's wYear field specifies the 
                                //four-digit year (for example, 1995).

            public Int16 wMonth;  //SYSTEMTIME Struct's wMonth field specifies
                                  //the month of the year.  Here, January=1, 
                                  //February=2, etc.

            public Int16 wDayOfWeek; //SYSTEMTIME Struct's wDayOfWeek field
                                     //is sent according to spec; however, 
                                     //MELRADEX Applications will pass a DotNet-
                                     //compliant DateTime timestamp and will 
                                     //not bother to determine the day-of-the-
                                     //week.  For day-of-the-week analysis, 
                                     //developers are motivated to rely on
                                     //DotNet's DateTime class.
                                     
            //The spec also shows "0" is Sunday.

            public Int16 wDay;    //SYSTEMTIME Struct's wDay field specifies 
                                  //the day of the month.

            public Int16 wHour;   //SYSTEMTIME Struct's wHour field specifies
                                  //the Hour of the day based on 24 Hour day.
                                  //Therefore, 11:00 PM is 23.

            public Int16 wMinute; //SYSTEMTIME Struct's wMinute field specifies
                                  //the Minutes after the hour.

            public Int16 wSecond; //SYSTEMTIME Struct's wSecond field specifies
                                  //the Seconds after the Minutes.

            public Int16 wMilliseconds; //SYSTEMTIME Struct's wMilliseconds 
                                        //field specifies the Milliseconds after 
                                        //the Seconds.

        }

        /// <summary>
        /// Same field order as the native CERT_CONTEXT. Only cbCertEncoded and pbCertEncoded are
        /// read, to copy out the DER bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// Native certificate extension entry. pszObjId is marshalled as an ANSI string pointer, as
        /// the native OID field expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CERT_EXTENSION
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string pszObjId;
            internal bool fCritical;
            internal CRYPTOAPI_BLOB Value;
        }

        /// <summary>
        /// Sequential copy of the native CERT_INFO layout, built from the blob and algorithm
        /// structs below. Field order and sizes must match for any marshalling of it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CERT_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
            public System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
            public CRYPTOAPI_BLOB Subject;
            public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public CRYPT_BIT_BLOB IssuerUniqueId;
            public CRYPT_BIT_BLOB SubjectUniqueId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CERT_PUBLIC_KEY_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// Generic native length-and-pointer pair. pbData must point to memory that stays fixed for
        /// as long as native code reads it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Names an algorithm by OID string. Parameters left zeroed means no algorithm parameters
        /// are passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        /// <summary>
        /// Bit-string blob. cUnusedBits counts the padding bits in the last byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CRYPT_BIT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
            public uint cUnusedBits;
        }

        /// <summary>
        /// CharSet.Unicode makes the two string fields marshal as wide-character pointers, matching
        /// the native pwsz fields. This tells the store which provider, container and key spec hold
        /// the certificate's private key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CRYPT_KEY_PROV_INFO
        {
            internal string pwszContainerName;
            internal string pwszProvName;
            internal uint dwProvType;
            internal uint dwFlags;
            internal uint cProvParam;
            internal IntPtr rgProvParam;
            internal uint dwKeySpec;
        }

        /// <summary>
        /// Bound to the ANSI entry point, with LPStr strings. The container name is a GUID string,
        /// so it is ASCII.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextA", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptAcquireContext(out SafeCryptProvHandle hCryptProv,
                                                 [In, MarshalAs(UnmanagedType.LPStr)] string pszContainer,
                                                 [In, MarshalAs(UnmanagedType.LPStr)] string pszProvider,
                                                 [In] uint dwProvType,
                                                 [In] int dwFlags);
        /// <summary>
        /// Returns a certificate context, or an invalid handle on failure. The key in hProv signs
        /// the certificate, and the subject blob is used as both subject and issuer. A null
        /// extensions array leaves the extension list to the function's defaults.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern SafeCertContextHandle CertCreateSelfSignCertificate(
                                                SafeCryptProvHandle hCryptProvOrNCryptKey,
                                                [In]ref CRYPTOAPI_BLOB pSubjectIssuerBlob,
                                                int dwFlags,
                                                [In]ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
                                                [In]ref CRYPT_ALGORITHM_IDENTIFIER pSignatureAlgorithm,
                                                [In]ref SYSTEMTIME pStartTime,
                                                [In]ref SYSTEMTIME pEndTime,
                                                [In, MarshalAs(UnmanagedType.LPArray)] CERT_EXTENSION[] pExtensions);
        /// <summary>
        /// Generates a key pair in the container opened by hProv. The key handle comes back through
        /// phKey.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptGenKey(SafeCryptProvHandle hProv, int Algid, int dwFlags, ref SafeCryptKeyHandle phKey);

        /// <summary>
        /// CharSet.Unicode sends pvPara as a wide string, which the numeric system-store provider
        /// requires.
        /// </summary>
        [DllImport("crypt32.dll", ExactSpelling = false, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeCertStoreHandle CertOpenStore(
            [In] IntPtr lpszStoreProvider,
            [In] uint dwMsgAndCertEncodingType,
            [In] IntPtr hCryptProv,
            [In] CertStoreLocations dwFlags,
            [In] string pvPara);

        /// <summary>
        /// On success ppStoreContext receives the store's own context for the added certificate.
        /// That context, not the input, is the one whose properties are saved with the store entry.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertAddCertificateContextToStore([In]SafeCertStoreHandle hCertStore,
                                            [In]SafeCertContextHandle pCertContext,
                                            [In]uint dwAddDisposition,
                                            out SafeCertContextHandle ppStoreContext);

        /// <summary>
        /// Sets a property on a certificate context. The struct passed by reference is copied into
        /// the property, so it does not need to outlive the call.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertSetCertificateContextProperty(
                    SafeCertContextHandle certificateContext,
                    int propertyId,
                    int flags,
                    [In]ref CRYPT_KEY_PROV_INFO data);

        /// <summary>
        /// Returns the new certificate, preferring the store's copy so that the result carries its
        /// key link. Any failing native step throws Win32Exception with the last Win32 error. The
        /// private-key check can throw MELRADEXException. Every handle is released on both the
        /// success and the exception paths.
        /// </summary>
        public static X509Certificate2 CreateSelfSignCertificate(X500DistinguishedName distinguishedName,
                                                                 DateTime startDate, 
                                                                 DateTime endDate,
                                                                 CertStoreLocations CertStoreType,
                                                                 string FriendlyName)
        {
            X509Certificate2 certificate = null;

            // The DER-encoded name serves as both subject and issuer. It is pinned so the garbage
            // collector cannot move it while native code reads it through pbData.
            byte[] name = distinguishedName.RawData;
            GCHandle pinnedName = GCHandle.Alloc(name, GCHandleType.Pinned);

            try
            {
                CRYPTOAPI_BLOB subjectIssuerBlob = new CRYPTOAPI_BLOB();
                // The length is converted with overflow checking, since the native blob length is
                // unsigned 32-bit.
                subjectIssuerBlob.cbData = checked((UInt32)name.Length);
                subjectIssuerBlob.pbData = pinnedName.AddrOfPinnedObject();

                // A fresh GUID for each call means CRYPT_NEWKEYSET never collides with an existing
                // container, and each certificate gets its own key pair.
                string containerName = Guid.NewGuid().ToString();

                // This placeholder is replaced through the out parameter of CryptAcquireContext.
                SafeCryptProvHandle hProv = new SafeCryptProvHandle(IntPtr.Zero);
                // Machine keyset, no UI, and create the container. NEWKEYSET applies only to this
                // acquisition.
                int dwFlags = CRYPT_MACHINE_KEYSET | (int)CRYPT_SILENT | CRYPT_NEWKEYSET; 

                //Must use the MS Strong Cryptographic Provider
                if (MELRADEX_IsWin7())
                {
                    // The provider type must match the provider name: PROV_RSA_AES for the
                    // enhanced AES provider and PROV_RSA_FULL for the strong provider. On failure,
                    // Win32Exception carries the native error code.
                    if (!CryptAcquireContext(out hProv, containerName, MS_ENH_RSA_AES_PROV, PROV_RSA_AES, dwFlags))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    if (!CryptAcquireContext(out hProv, containerName, MS_STRONG_PROV, PROV_RSA_FULL, dwFlags))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                try
                {
                    // This placeholder is replaced through the ref parameter when the key is
                    // generated.
                    SafeCryptKeyHandle hKey = new SafeCryptKeyHandle(IntPtr.Zero);
                    // In CryptoAPI the upper 16 bits of these flags give the key length in bits,
                    // so 0x0800 means 2048. CRYPT_EXPORTABLE lets the private key be exported
                    // later. AT_KEYEXCHANGE must match keyProvInfo.dwKeySpec.
                    if (!CryptGenKey(hProv, (int)AT_KEYEXCHANGE, 0x08000000 | (int)CRYPT_EXPORTABLE, ref hKey))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // The handle is not needed after generation. Destroying it leaves the
                    // persisted key pair in the container, where the certificate and keyProvInfo
                    // refer to it.
                    hKey.Dispose();

                    //Start and End dates need to be determined; usually passed in from a collection of 
                    //of similar user certificates.
                    SYSTEMTIME pStartTime = new SYSTEMTIME
                    {
                        wMonth = checked((Int16)(startDate.Month)),
                        wDay = checked((Int16)(startDate.Day)),
                        wYear = checked((Int16)(startDate.Year)),
                        wDayOfWeek = Convert.ToInt16(startDate.DayOfWeek + 1),
                        wHour = checked((Int16)(startDate.Hour)),
                        wMinute = checked((Int16)(startDate.Minute)),
                        wSecond = checked((Int16)(startDate.Second)),
                        wMilliseconds = checked((Int16)(startDate.Millisecond))
                    };

                    // Built field by field, like the start time. Every DateTime component fits in
                    // Int16, so the checked casts cannot overflow for any valid DateTime.
                    SYSTEMTIME pEndTime = new SYSTEMTIME
                    {
                        wMonth = checked((Int16)(endDate.Month)),
                        wDay = checked((Int16)(endDate.Day)),
                        wYear = checked((Int16)(endDate.Year)),
                        wDayOfWeek = Convert.ToInt16(endDate.DayOfWeek + 1),
                        wHour = checked((Int16)(endDate.Hour)),
                        wMinute = checked((Int16)(endDate.Minute)),
                        wSecond = checked((Int16)(endDate.Second)),
                        wMilliseconds = checked((Int16)(endDate.Millisecond))
                    };

                    // Describes where the private key lives. It is passed to certificate creation
                    // and later set as a property on the stored certificate, so both record the
                    // same container, provider and key spec.
                    CRYPT_KEY_PROV_INFO keyProvInfo = new CRYPT_KEY_PROV_INFO();
                    // The same GUID name used to create the container, so the link resolves to the
                    // key generated above.
                    keyProvInfo.pwszContainerName = containerName;

                    //Must use the MS Strong Cryptographic Provider
                    if (MELRADEX_IsWin7())
                    {
                        keyProvInfo.pwszProvName = MS_ENH_RSA_AES_PROV;
                        keyProvInfo.dwProvType = PROV_RSA_AES;
                    }
                    else
                    {
                        keyProvInfo.pwszProvName = MS_STRONG_PROV;
                        keyProvInfo.dwProvType = PROV_RSA_FULL;
                    }

                    keyProvInfo.dwKeySpec = AT_KEYEXCHANGE;
                    // NEWKEYSET is dropped here. Anything that later opens the container through
                    // this info must open the existing container, and with NEWKEYSET that open
                    // would fail because the container already exists.
                    dwFlags = CRYPT_MACHINE_KEYSET | (int)CRYPT_SILENT;
                    keyProvInfo.dwFlags = (uint)dwFlags;

                    CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER();

                    //Must use the MS Strong Cryptogrphic Provider which uses SHA1
                    //If/when this is changed to something besides the provider used above,
                    //be sure to change this to an algorithm that is supported.
                    if (MELRADEX_IsWin7())
                    {
                        signatureAlgorithm.pszObjId = szOID_RSA_SHA256RSA;
                    }
                    else
                    {
                        signatureAlgorithm.pszObjId = szOID_RSA_SHA1RSA;
                    }

                    CERT_EXTENSION[] extensions = null;

                    // Builds and signs the certificate in memory. It is not in any store until the
                    // add below.
                    SafeCertContextHandle certContext = CertCreateSelfSignCertificate(
                      hProv,
                      ref subjectIssuerBlob,
                      0,
                      ref keyProvInfo,
                      ref signatureAlgorithm,
                      ref pStartTime,
                      ref pEndTime,
                      extensions);

                    //check for error
                    if (certContext.IsInvalid)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    //determine the LIVE system store from the hcertstore we just put the 
                    //self-signed certificate into memory for. Below, the private key association to
                    //this in-memory self-signed cert is preparing the in-memory cert
                    //for transport to the actual file-based system cert store. So we want
                    //the context to match the actual file-based system store - USER or
                    //LOCAL_MACHINE in our case.
                    try
                    {

                        //setting hCertStore in the CERT_CONTEXT structure -
                        //this is what will be inserted into the result set of 
                        //certificates. This opens up the valid system store for writing, and will
                        //check to see if the file-based cert store contains this cert. If it does,
                        //this operation is effectively ignored.
                        SafeCertStoreHandle hCertStore
                                = CertOpenStore(
                                                    (IntPtr)CERT_STORE_PROV_SYSTEM,
                                                    0,
                                                    IntPtr.Zero,
                                                    CertStoreType,
                                                    "My");

                        //check for error
                        if (hCertStore.IsInvalid)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }

                        try
                        {

                            // This placeholder is replaced by the out parameter. Disposing it
                            // frees the store copy's context, not the certificate in the store.
                            SafeCertContextHandle pStoreContext = new SafeCertContextHandle(IntPtr.Zero);

                            bool bAdded = CertAddCertificateContextToStore(
                                hCertStore,
                                certContext,
                                CERT_STORE_ADD_REPLACE_EXISTING,
                                out pStoreContext);

                            //check for error
                            if (!bAdded)
                            {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }

                            try
                            {

                                // Setting the property on the store context writes the key link
                                // into the persisted store entry. Setting it on certContext would
                                // change only the in-memory copy.
                                bool result = CertSetCertificateContextProperty(
                                    pStoreContext,
                                    (int)CERT_KEY_PROV_INFO_PROP_ID,
                                    0,
                                    ref keyProvInfo);

                                //check for error
                                if (!result)
                                {
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                                }

                                // The certificate bytes are copied out before pStoreContext is
                                // disposed in the finally below. After that, pbCertEncoded would
                                // point to freed memory.
                                CERT_CONTEXT certStructure = pStoreContext.ToStructure();

                                //Marshall the managed object from the unmanaged memory context
                                byte[] certData = new byte[certStructure.cbCertEncoded];
                                Marshal.Copy(certStructure.pbCertEncoded, certData, 0, (int)certStructure.cbCertEncoded);

                                //createw the .net framework X509Certificate2 object from the raw data of the unmanaged structure
                                certificate = new X509Certificate2(certData);

                                //It may take a second for the certificate to show up in the store - thus
                                //at pkcert in the system, so we'll test it up to 10 times - if we find it we 
                                //don't hang around any longer. Our test is using the distinguished name
                                //passed in by the caller.
                                int count = 0;
                                // StoreLocation is derived from CertStoreType: CURRENT_USER maps
                                // to CurrentUser, and every other value stays LocalMachine.
                                X509Certificate2 storeCertificate = null;
                                StoreLocation storeLoc = StoreLocation.LocalMachine;
                                if (CertStoreType == CertStoreLocations.CERT_SYSTEM_STORE_CURRENT_USER)
                                {
                                    storeLoc = StoreLocation.CurrentUser;
                                }
                                // Up to 10 lookups, with a 250 ms sleep after each miss, including
                                // the tenth. If the name is never found, about 2.5 seconds pass
                                // and storeCertificate stays null. A hit on the first try leaves
                                // count at 1.
                                do
                                {
                                    count++;
                                    // The search goes through FindCert, so it returns the
                                    // currently valid match with the latest NotAfter. That may be
                                    // an older certificate with the same subject name, not the one
                                    // just added.
                                    if ((storeCertificate = FindCert(storeLoc, distinguishedName.Name, X509FindType.FindBySubjectDistinguishedName)) != null)
                                    {
                                        //we got it
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(250);
                                }
                                while (count < 10);

                                // The raw bytes above carry no key link. The store's copy of this same
                                // certificate does, so it is what gets returned once it can be read.
                                X509Certificate2Collection storeCopies = FindCerts(storeLoc, certificate.Thumbprint, X509FindType.FindByThumbprint);
                                // FindCerts returns null if the store cannot be opened. In that
                                // case, or when nothing matches, the certificate built from the
                                // raw bytes is returned instead.
                                if (storeCopies != null && storeCopies.Count > 0)
                                {
                                    certificate = storeCopies[0];
                                }

                                // Logging and the private-key check run only when the MELRADEX
                                // common layer is initialized. Otherwise the certificate is
                                // returned without them.
                                if (MELRADEXBaseSource.IsMELRADEXCommonInitialized  )
                                {
                                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                    {
                                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} attempts required to get certificate. ", count), true, true);
                                    }
                                    try
                                    {
                                        // ToXmlString(true) asks for the private parameters of the
                                        // store's copy that the loop above found. It throws if the
                                        // copy was not found or its key cannot be reached or
                                        // exported, and that is turned into a MELRADEXException.
                                        // The string itself is not used.
                                        storeCertificate.PrivateKey.ToXmlString(true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The original exception is kept as the inner exception,
                                        // and the text comes from message ids 6874 to 6876 of
                                        // MELRADEX_Msg.
                                        throw new MELRADEXStdBaseLib.MELRADEXException(MELRADEXBaseSource.cMELRADEX,
                                                                             ex,
                                                                             0,
                                                                             MELRADEXBaseSource.MELRADEX_Msg(6874) + MELRADEXBaseSource.MELRADEX_Msg(6875) + MELRADEXBaseSource.MELRADEX_Msg(6876),
                                                                             MELRADEXStdBaseLib.MELRADEXBase.EventSeverity._SEV_ERROR,
                                                                             MELRADEXStdBaseLib.MELRADEXBase.EventCategory._CAT_FAILURE,
                                                                             "");
                                    }
                                }
                            }
                            finally
                            {
                                // Release runs innermost first: store context, store, created
                                // context, provider, and finally the pinned name. Each is freed
                                // even when an earlier step throws.
                                pStoreContext.Dispose();
                            }
                        }
                        finally
                        {
                            hCertStore.Dispose();
                        }
                    }
                    finally
                    {
                        certContext.Dispose();
                    }
                }
                finally
                {
                    hProv.Dispose();
                }
            }
            finally
            {
                // Unpinned last, after every native call that reads subjectIssuerBlob has
                // returned.
                pinnedName.Free();
            }

            // Reached only when no step threw, so certificate has been assigned by this point.
            return certificate;
        }

        /// <summary>
        /// Returns true for Windows NT version 6.1 and above. For example, 6.0 gives false, 6.1
        /// gives true, and 10.0 gives true because the major version is above 6. Non-NT platforms
        /// always give false. The result selects the AES provider and SHA-256; false selects the
        /// strong provider and SHA-1.
        /// </summary>
        static private bool MELRADEX_IsWin7()
        {
            OperatingSystem os = Environment.OSVersion;

            if (os.Platform == PlatformID.Win32NT)
            {
                if (os.Version.Major > 6)
                {
                    //for later versions of Windows we need SHA256
                    return true;
                }
                else if (os.Version.Major == 6)
                {
                    if (os.Version.Minor >= 1)
                    {
                        //Windows 7 and up. For Windows Vista we need
                        // SHA1.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Find all certificates that are not expired and can be checked for their private key.
        /// </summary>
        /// <returns>X500DistinguishedName.Name property of matching certificates; enumerated by Crlf.</returns>
        static public string ListCertificates(StoreLocation StoreLocation)
        {
            // Returns a first line "Number of certificates: N", then one "X500DistinguishedName:
            // name" line per certificate. Lines end with Environment.NewLine. If any step throws,
            // the exception is discarded and the text built so far is returned, which is empty if
            // the store could not be opened.
            StringBuilder listText = new StringBuilder(4096);
            X509Store objStore = null;
            try
            {
                objStore = new X509Store(StoreName.My, StoreLocation);

                // Only open if an existing certificate collection
                objStore.Open(OpenFlags.OpenExistingOnly);

                // FindByTimeValid keeps certificates whose validity window contains the current
                // local time. With validOnly false, chain trust is not checked.
                X509Certificate2Collection certificatesINeed = objStore.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                listText.AppendLine( "Number of certificates: " + certificatesINeed.Count.ToString() );

                foreach (X509Certificate2 cert in certificatesINeed)
                {
                    X500DistinguishedName d = new X500DistinguishedName(cert.SubjectName);

                    listText.AppendLine("X500DistinguishedName: " + d.Name);
                    // Releases the resources held by each enumerated certificate, since only its
                    // name is needed.
                    cert.Reset();
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                if (objStore != null)
                {
                    objStore.Close();
                }
            }

            return listText.ToString();

        }

        /// <summary>
        /// Find the latest certificate that is not expired and can be checked for its private key.
        /// </summary>
        static public X509Certificate2 FindCert(StoreLocation StoreLocation,string MatchValue, X509FindType FindType)
        {
            // Returns null when no certificate matches, none is currently valid, or the store
            // cannot be opened. Exceptions are swallowed, so callers see only null.
            X509Certificate2 retVal = null;
            X509Store objStore = null;
            try
            {
                
                objStore = new X509Store(StoreName.My, StoreLocation);

                // Only open if an existing certificate collection
                objStore.Open(OpenFlags.OpenExistingOnly);

                
                X509Certificate2Collection certificatesINeed;
                // validOnly false: matching is on FindType and MatchValue alone, with no trust
                // check. Date filtering is done in the loop.
                certificatesINeed
                    = objStore.Certificates.Find(FindType,
                                                    MatchValue,
                                                    false);

                if (certificatesINeed.Count > 0)
                {
                    DateTime dteNow = DateTime.Now;
                    // Starts from DBDateZero, so a candidate counts only if its NotAfter is later
                    // than that value.
                    DateTime dteMaxExpire = MELRADEXStdBaseLib.MELRADEXBase.DBDateZero;

                    foreach (X509Certificate2 cert in certificatesINeed)
                    {
                        //check for date validity, and try to get as much as we can out of this
                        if ((dteNow >= cert.NotBefore) && (dteNow <= cert.NotAfter)
                            )
                        {
                            
                            // The strict comparison keeps the latest-expiring valid certificate,
                            // and the first one seen on a tie. For example, if valid matches
                            // expire in three months and in a year, the one-year certificate is
                            // returned.
                            if (cert.NotAfter > dteMaxExpire)
                            {
                                dteMaxExpire = cert.NotAfter;
                                retVal = cert;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
              
            }
            finally
            {
                if (objStore != null)
                {
                    objStore.Close();
                }
            }

            return retVal;
        }
        /// <summary>
        /// Returns every match without date filtering, or null when the store cannot be opened or
        /// the search throws. MatchValue is an object because the type it needs depends on
        /// FindType, such as a thumbprint string.
        /// </summary>
        static public X509Certificate2Collection FindCerts(StoreLocation StoreLocation,object MatchValue, X509FindType FindType)
        {
            X509Certificate2Collection retVal = null;
            X509Store objStore = null;
            try
            {

                objStore = new X509Store(StoreName.My, StoreLocation);

                // Only open if an existing certificate collection
                objStore.Open(OpenFlags.OpenExistingOnly);


                // validOnly false returns untrusted and expired matches as well. Callers that care
                // about dates must check them.
                retVal
                    = objStore.Certificates.Find(FindType,
                                                    MatchValue,
                                                    false);
            }
            catch (Exception ex)
            {

            }
            finally
            {
                if (objStore != null)
                {
                    objStore.Close();
                }
            }

 

            return retVal;
        }
    }

}
