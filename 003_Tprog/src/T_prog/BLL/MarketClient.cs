/*
 * Fixed constant tables for three flash-chip families and for offline device tickets, plus plain
 * records for exporting, describing, sharing and merging a personal database. The checksum classes
 * are static, and all of their members are private, so their data is visible only inside each
 * class. OfflineDeviceTicket exposes only PayloadSize and ScopeBasic; its version numbers,
 * permanent-programming scope, key salt, expiry value and public key stay private. The database
 * records hold hashes, signatures and sizes as plain values and do no checking themselves.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace T_prog.BLL
{
    internal static class Mt2211FlashChecksum
    {
        /// <summary>
        /// readonly fixes only the array reference. Code inside the class can still overwrite these
        /// 20 bytes, because arrays are mutable.
        /// </summary>
        private static readonly byte[] Verifier = new byte[] { 0x21, 0xC5, 0xE9, 0x65, 0xE8, 0x57, 0xE1, 0xB3, 0xE6, 0xE3, 0xE5, 0x91, 0xEC, 0x49, 0xC5, 0xE4, 0xD6, 0xF8, 0xC5, 0x70 };
    }

    internal static class Mt34FlashChecksum
    {
        /// <summary>
        /// Jagged array of two headers with different lengths, 96 and 80 bytes. Any reader must use
        /// each array's own Length rather than assuming one shared size.
        /// </summary>
        private static readonly byte[][] Headers = new byte[][]
        {
            new byte[]
            {
                0x7A, 0x00, 0x10, 0x1E, 0xB3, 0x00, 0x03, 0xC3, 0xB3, 0x00, 0x03, 0xE5,
                0xB3, 0x00, 0x03, 0xC7, 0xB3, 0x00, 0x03, 0xC6, 0xB3, 0x00, 0x03, 0xA6,
                0xB3, 0x00, 0x03, 0xC1, 0xB3, 0x00, 0x03, 0xB4, 0xB3, 0x00, 0x03, 0xC7,
                0xB3, 0x00, 0x03, 0xB2, 0xB3, 0x00, 0x03, 0xA3, 0xB3, 0x00, 0x03, 0xB2,
                0xB3, 0x00, 0x03, 0xA7, 0xB3, 0x00, 0x03, 0xC1, 0xB3, 0x00, 0x03, 0xCC,
                0xB2, 0x00, 0x03, 0x08, 0xB2, 0x00, 0x03, 0x06, 0xB2, 0x00, 0x03, 0x1A,
                0xB2, 0x00, 0x03, 0x16, 0xB2, 0x00, 0x03, 0x18, 0xB2, 0x00, 0x03, 0x11,
                0xB2, 0x00, 0x03, 0x11, 0xB2, 0x00, 0x03, 0x12, 0xB2, 0x00, 0x03, 0x04
            },
            new byte[]
            {
                0x08, 0x00, 0x10, 0x18, 0xB3, 0x00, 0x03, 0xE5, 0xB3, 0x00, 0x03, 0xC3,
                0xB3, 0x00, 0x03, 0xB4, 0xB3, 0x00, 0x03, 0xC1, 0xB3, 0x00, 0x03, 0xC7,
                0xB4, 0x00, 0x03, 0x85, 0xB2, 0x00, 0x03, 0x1D, 0xB2, 0x00, 0x03, 0x10,
                0xB2, 0x00, 0x03, 0x13, 0xB2, 0x00, 0x03, 0x13, 0xB2, 0x00, 0x03, 0x15,
                0xB2, 0x00, 0x03, 0x06, 0xB2, 0x00, 0x03, 0x07, 0xB2, 0x00, 0x03, 0x00,
                0xB4, 0x00, 0x03, 0x52, 0xB3, 0x00, 0x03, 0x02, 0xB4, 0x00, 0x03, 0x33,
                0xB4, 0x00, 0x03, 0x33, 0xB4, 0x00, 0x03, 0x07
            }
        };
    }

    internal static class Mt601FlashChecksum
    {
        /// <summary>
        /// All three codes are hex-digit strings fixed at compile time as consts; turning one into
        /// bytes means parsing two characters per byte.
        /// </summary>
        private const string SumCode = "1B986987186982F600156B86CC00D06C847B0015CD80006D80EC822002E3718DC00025F96D806C821862841F026008061D02600820041C026008EC848C00FF23D0C6D07B0015EC82B383FEB383FC6C82180D860015CDC0006D802002A3718DC00825F91B883D";
        private const string StartupCode = "1D203308F6C008C1AA2791C1612607FCC006AC8327861C20348020801D203304";
        private const string ReferenceCode = "C67F7B202FCCF7FC7C202DFC202FFE202D188B000289007A001018E600180B0F0010C186261BFC202FFE202D188B000389007A001018E600180B0F0010C16127681C203308FC202FFE202D188B000189007A001018E6006B80FC202FFE202D7A001018A600E6806C83C67F7B202FCCC0287C202DFC202FFE202D188B000189007A001018E6006B80FC202FFE202D7A001018A600180B0F0010E6806C81EC83AC8127221C2033042020";
    }

    public static class OfflineDeviceTicket
    {
        /// <summary>
        /// Public, so callers can check a payload's length against 52 bytes before handing it on.
        /// </summary>
        public const int PayloadSize = 52;
        public const byte ScopeBasic = 1;

        /// <summary>
        /// Versions and scopes are separate sets of constants that both use the values 1 and 2, so
        /// a version byte and a scope byte can't be told apart by value alone.
        /// </summary>
        private const byte Version = 1;
        private const byte CommercialVersion = 2;
        private const byte ScopePermanentProgramming = 2;
        private const string SessionKeySalt = "OfflineDevSessKey_v1";
        private const long PermanentProgrammingExpiry = 253402300799L;

        /// <summary>
        /// Built once by string.Concat at type initialisation, in the RSAKeyValue XML layout that
        /// RSA.FromXmlString reads. It holds only Modulus and Exponent, so it can verify signatures
        /// but not create them.
        /// </summary>
        private static readonly string PublicKeyXml =
            string.Concat(
                "<RSAKeyValue>",
                "<Modulus>iQMH/OI0ahpo7r63tmAZI2SuUCm0gQGNnabl1FTRsa/6oX7QcAlXeMh5TtUkQcJhN+o9wR6Q0qHUOrLMH8KlzaMalv+3sJjbHu5EAl8o960zBnV5cOvNuT0k1k5/M1cQXhSIWY6j4SqMBAx+OIAgEmieZG8668cBpwtsyecH3+3xfnqTEbitWWiH8SOdJuNt+bLkmrCBRzQgFmWNjTMvH8fg8PfdVVRo6tq6iXnpzU3XduduO3donurveGDP8+TEloKmZolkyJf7r7rPhfI+EXPKGbbaoWAgpv8TJv3XMFcJJ3H68eUGk54XbO64pyh077TxSf5uyeYFuSWPerM4AQ==</Modulus>",
                "<Exponent>AQAB</Exponent>",
                "</RSAKeyValue>");
    }

    public class PersonalDbLocalSnapshot
    {
        public bool success { get; set; }
        public string sourcePath { get; set; }
        public List<string> tables { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so when unset it is DateTime.MinValue rather than null, unlike
        /// the nullable timestamps on the market records.
        /// </summary>
        public DateTime exportedAt { get; set; }
        public string error { get; set; }
    }

    public class PersonalDbManifestInfo
    {
        public bool success { get; set; }
        public string workstationId { get; set; }
        public DateTime issuedAt { get; set; }
        public string assetUrl { get; set; }
        public string expectedAssetSha256 { get; set; }
        public string manifestSignature { get; set; }
        public string revocationId { get; set; }
        /// <summary>
        /// An int, so asset sizes above int.MaxValue cannot be held here.
        /// </summary>
        public int assetSize { get; set; }
    }

    public class PersonalDbShareInfo
    {
        public int ticketId { get; set; }
        public string ownerWorkstationId { get; set; }
        public string assetUrl { get; set; }
        public string expectedAssetSha256 { get; set; }
        public string manifestSignature { get; set; }
        public string revocationId { get; set; }
        public int assetSize { get; set; }
        /// <summary>
        /// A plain int; nothing here restricts it to the scope values declared on
        /// OfflineDeviceTicket.
        /// </summary>
        public int scope { get; set; }
        public string description { get; set; }
        public DateTime issuedAt { get; set; }
        /// <summary>
        /// Non-nullable like issuedAt, so a share without an expiry can't be stored as null and
        /// reads as DateTime.MinValue if never set.
        /// </summary>
        public DateTime expiresAt { get; set; }
    }

    public class PersonalDbShareMergeResult
    {
        public bool success { get; set; }
        public string localDatabasePath { get; set; }
        public string error { get; set; }
    }
}
