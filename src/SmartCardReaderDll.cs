using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using PInvoke;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Torritix.TechHub.Plugins
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Using library maintained naming scheme" )]
    internal class SmartCardReaderDll
    {
        private readonly IDtpLog _log;

        private const int NoError = 0;

        private IntPtr _handleContext;
        private IntPtr _handleCard;

        /// <summary>
        /// Vendor information definitions
        /// </summary>
        public enum SmartCardAttribute : uint
        {
            VendorName = 0x00010100,
            VendorInterfaceType = 0x00010101,
            VendorInterfaceVersion = 0x00010102,
            VendorInterfaceSerialNumber = 0x00010103,
        }

        /// <summary>
        /// This is where you choose the class to read back. Use the vendor information.
        /// </summary>
        private const uint VendorInfo = 0x00000001;

        public SmartCardReaderDll(IDtpLog log)
        {
            _log = log;
            _handleContext = IntPtr.Zero;
            _handleCard = IntPtr.Zero;
        }

        /// <summary>
        /// Scope 0 is the user scope, as the log text states; the handle is kept for ListReaders
        /// and Connect.
        /// </summary>
        public bool EstablishContext()
        {
            int returnValue = WinSCard.SCardEstablishContext(0u, IntPtr.Zero, IntPtr.Zero, out _handleContext);
            if (returnValue == NoError)
            {
                _log.Debug("SCard.EstablishContext(User) is established");
                return true;
            }

            _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"EstablishContext failed with 0x{returnValue:X8}.");
            return false;
        }

        public bool ReleaseContext()
        {
            // The handle is cleared even when release fails, so a second call does nothing and
            // returns true.
            if (_handleContext != IntPtr.Zero)
            {
                int returnValue = WinSCard.SCardReleaseContext(_handleContext);
                _handleContext = IntPtr.Zero;
                if (returnValue == NoError)
                {
                    _log.Debug("SCard.ReleaseContext successful");
                    return true;
                }
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"SCard.ReleaseContext returned error: {returnValue}");
                return false;
            }
            return true;
        }

        public string[] ListReaders()
        {
            int nameLength = 0;
            string[] result = null;
            // Get readername list first
            int retValue = WinSCard.SCardListReaders(_handleContext, null, null, ref nameLength);
            if (retValue == NoError)
            {
                byte[] nameByteArray = new byte[nameLength];
                retValue = WinSCard.SCardListReaders(_handleContext, null, nameByteArray, ref nameLength);
                // The list is a multi-string: names separated by NUL and ended by two NULs. A
                // length of 2 or less holds no name. Trimming the final two bytes leaves e.g.
                // "A\0B" which splits into "A" and "B".
                if (retValue == NoError && nameLength > 2)
                {
                    // ASCII decoding is used, so non-ASCII bytes in reader names become '?'.
                    result = Encoding.ASCII.GetString(nameByteArray).Substring(0, nameLength - 2).Split('\0');
                }
            }
            else
            {
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"Error: List readers failed with 0x{retValue:X8}.");
            }
            return result;
        }

        /// <summary>
        /// Interface to connect to the device
        /// <param name="readerName">Name of the device to connect to</param>
        /// </summary>
        public bool Connect(string readerName)
        {
            // Share mode 3 with preferred protocol 0 is a direct connection, which works without a
            // card in the reader.
            int returnValue = WinSCard.SCardConnect(_handleContext,
                                                                  readerName,
                                                                  3u,
                                                                  0u,
                                                                  out _handleCard,
                                                                  out _);
            if (returnValue != NoError)
            {
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"Error: SCardConnect failed with 0x{returnValue:X8}.");
            }

            // Success is judged by the returned handle rather than the return code, so a nonzero
            // handle after an error still counts as connected.
            return _handleCard != IntPtr.Zero;
        }

        /// <summary>
        /// Disconnect from a previously connected device
        /// </summary>
        public void Disconnect()
        {
            // Disposition 0 leaves the card as it is. This runs even when Connect failed, so it
            // may be called with an unset handle and only logs the error. The handle is cleared so
            // that the next Connect is not judged by a closed one.
            int returnValue = WinSCard.SCardDisconnect(_handleCard, 0u);
            _handleCard = IntPtr.Zero;
            if (returnValue != NoError)
            {
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug($"Error: SCardDisconnect failed with 0x{returnValue:X8}.");
            }
        }

        /// <summary>
        /// Gets the device description
        /// </summary>
        /// <param name="attributeID">Attribute that should be put in</param>
        /// <returns> attribute meta data </returns>
        public string GetAttribute(uint attributeID)
        {
            byte[] pbAttrInfo = null;
            int dwAttrInfoLength = 0;
            string result = string.Empty;

            // The first call passes no buffer to learn the attribute length.
            int nRetCode = WinSCard.SCardGetAttrib(_handleCard, attributeID, pbAttrInfo, ref dwAttrInfoLength);
            // An error with a nonzero length still goes on to the second read.
            if ((nRetCode != NoError) && (dwAttrInfoLength == 0))
            {
                /* No attribute is supported */
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug("SCardGetAttr for " + attributeID + " error: " + nRetCode);
                return String.Empty;
            }

            pbAttrInfo = new byte[dwAttrInfoLength];

            /* Get value */
            nRetCode = WinSCard.SCardGetAttrib(_handleCard, attributeID, pbAttrInfo, ref dwAttrInfoLength);
            if (nRetCode == NoError)
            {
                // The reader's trailing NUL terminator is dropped.
                result = Encoding.UTF8.GetString(pbAttrInfo).TrimEnd('\0');
            }
            else
            {
                _log.Error(SmartCardReaderPlugin.ErrorMessage).Debug("SCardGetAttr for " + attributeID + " error: " + nRetCode);
            }
            return result;
        }
    }
}
