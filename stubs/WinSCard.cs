// Stand-in for PInvoke.WinSCard, the Windows smart card service, which this machine lacks: the
// readers are those of the machine file that SMARTCARD_SYSTEM names (see README.md), read when a
// context is established. Return codes are winscard's, as int.
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace PInvoke
{
    public static class WinSCard
    {
        private const int Success = 0;
        private const int InvalidHandle = unchecked((int)0x80100003);
        private const int InsufficientBuffer = unchecked((int)0x80100008);
        private const int UnknownReader = unchecked((int)0x80100009);
        private const int NoSmartcard = unchecked((int)0x8010000C);
        private const int UnsupportedFeature = unchecked((int)0x80100022);
        private const int NoReadersAvailable = unchecked((int)0x8010002E);
        private const uint ShareDirect = 3;

        private static readonly ConcurrentDictionary<IntPtr, List<MachineFile.Reader>> Contexts = new();
        private static readonly ConcurrentDictionary<IntPtr, MachineFile.Reader> Cards = new();
        private static long _lastHandle;

        public static int SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context)
        {
            context = NewHandle();
            Contexts[context] = MachineFile.Read().Readers;
            return Success;
        }

        public static int SCardReleaseContext(IntPtr context)
        {
            return Contexts.TryRemove(context, out _) ? Success : InvalidHandle;
        }

        /// <summary>
        /// The reader names as an ASCII multi-string: each name ended by NUL, the list by one more.
        /// </summary>
        public static int SCardListReaders(IntPtr context, string groups, byte[] readers, ref int length)
        {
            if (!Contexts.TryGetValue(context, out List<MachineFile.Reader> known))
            {
                return InvalidHandle;
            }
            if (known.Count == 0)
            {
                return NoReadersAvailable;
            }
            byte[] names = Encoding.ASCII.GetBytes(string.Concat(known.Select(reader => reader.Name + "\0")) + "\0");
            return CopyOut(names, readers, ref length);
        }

        public static int SCardConnect(IntPtr context, string reader, uint shareMode, uint protocols, out IntPtr card, out uint activeProtocol)
        {
            card = IntPtr.Zero;
            activeProtocol = 0;
            if (!Contexts.TryGetValue(context, out List<MachineFile.Reader> known))
            {
                return InvalidHandle;
            }
            MachineFile.Reader found = known.FirstOrDefault(entry => entry.Name == reader);
            if (found == null)
            {
                return UnknownReader;
            }
            // The machine file holds no cards, so only a direct connection to the reader succeeds.
            if (shareMode != ShareDirect)
            {
                return NoSmartcard;
            }
            card = NewHandle();
            Cards[card] = found;
            return Success;
        }

        public static int SCardDisconnect(IntPtr card, uint disposition)
        {
            return Cards.TryRemove(card, out _) ? Success : InvalidHandle;
        }

        /// <summary>
        /// The reader's vendor name, IFD type or IFD serial number, ended by NUL as a reader reports them.
        /// </summary>
        public static int SCardGetAttrib(IntPtr card, uint attrId, byte[] attr, ref int length)
        {
            if (!Cards.TryGetValue(card, out MachineFile.Reader reader))
            {
                return InvalidHandle;
            }
            string value = attrId switch
            {
                0x00010100 => reader.VendorName,
                0x00010101 => reader.VendorIfdType,
                0x00010103 => reader.VendorIfdSerialNo,
                _ => null,
            };
            if (value == null)
            {
                return UnsupportedFeature;
            }
            return CopyOut(Encoding.UTF8.GetBytes(value + "\0"), attr, ref length);
        }

        /// <summary>
        /// Gives the length of the value when there is no buffer, else copies it in.
        /// </summary>
        private static int CopyOut(byte[] value, byte[] buffer, ref int length)
        {
            length = value.Length;
            if (buffer == null)
            {
                return Success;
            }
            if (buffer.Length < value.Length)
            {
                return InsufficientBuffer;
            }
            value.CopyTo(buffer, 0);
            return Success;
        }

        private static IntPtr NewHandle() => new IntPtr(Interlocked.Increment(ref _lastHandle));
    }
}
