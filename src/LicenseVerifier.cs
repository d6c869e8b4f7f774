/*
 * Verifies signed licence documents. Each document is a JSON envelope holding a signature field
 * and a nested object, and the exact text of that object is what was signed. The text-based entry
 * points slice that object out with TryExtractPayload and decode the envelope's signature with
 * TryDecodeSignature. They then import an RSA public key, whose DER layout the private DerReader
 * walks, and check a PKCS#1 v1.5 SHA-256 signature over the object's UTF-8 bytes before
 * deserialising it into LicensePayload. The file-based loaders run the same checks on each
 * candidate file from FindLicenseFiles, newest first, stop at the first that passes, and gather
 * one error line per rejected file. Every payload must then pass the required-field rule for
 * non-DEV licences and the End_Date check.
 */
using System;
using System.Globalization;
using System.IO; // for Directory.Exists
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic; // needed for List<>
using UnityEngine; // JsonUtility, Application
using App.Text;

public static partial class LicenseVerifier
{
    /// <summary>
    /// Checks one licence document held in memory and returns false with a message in c at the
    /// first failed step. The steps are blank input, no nested object, no signature, an undecodable
    /// signature, a failed RSA check, a null payload, missing fields and an expired date. b can
    /// already hold the parsed payload when the field or date check fails, so callers should trust
    /// b only on true.
    /// </summary>
    public static bool TryParseLicenseJson(string a, out LicenseVerifier.LicensePayload b, out string c)
    {
        b = null; c = null;
        // Whitespace-only input stops here, before TryExtractPayload or any JSON parsing runs.
        if (string.IsNullOrWhiteSpace(a)) { c = StringTable.GetString95(); return false; }

        string payload;
        string ignored;
        // The payload is kept as raw text because VerifyData works on its exact bytes;
        // re-serialising the object would change spacing or order and the signature would no
        // longer match.
        if (!LicenseVerifier.TryExtractPayload(a, out payload, out ignored)) { c = ignored; return false; }

        try
        {
            // The whole document is parsed a second time, only for the envelope's top-level
            // fields; JsonUtility leaves out keys that EnvelopeMinimal does not declare.
            var envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(a);
            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            {
                c = StringTable.GetString96();
                return false;
            }

            byte[] signature;
            string err;
            // The decoder's own message is appended to the StringTable prefix so the caller sees
            // the underlying Base64 error.
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            {
                c = StringTable.GetString97() + err;
                return false;
            }

            // A new RSA instance is created and disposed on every call, and the key is imported
            // into it each time.
            using (RSA rsa = RSA.Create())
            {
                // ImportPublicKeyPem throws on malformed key text; that exception lands in the
                // catch below and its message becomes c.
                string publicPemText = StringDecoder.GetSecondBlock();
                LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText);

                // These bytes must equal the signed bytes exactly, so any whitespace, key order or
                // escape inside the nested object counts.
                byte[] data = Encoding.UTF8.GetBytes(payload);
                // Only SHA-256 with PKCS#1 v1.5 padding is tried; the envelope's alg, kid and hash
                // fields play no part in this check.
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    c = StringTable.GetString98();
                    return false;
                }

                // Keys absent from the payload JSON leave their fields at defaults, so DEV is
                // false and the strings are null.
                b = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload);
                if (b == null)
                {
                    c = StringTable.GetString99();
                    return false;
                }

                // A DEV payload needs none of the four strings; any other payload needs all of
                // them non-blank.
                if (!b.DEV)
                {
                    if (string.IsNullOrWhiteSpace(b.URL_API) ||
                        string.IsNullOrWhiteSpace(b.URL_Resources) ||
                        string.IsNullOrWhiteSpace(b.AppName) ||
                        string.IsNullOrWhiteSpace(b.Group))
                    {
                        c = StringTable.GetString100();
                        return false;
                    }
                }
            }

            // This runs after the RSA instance is disposed. A null or empty End_Date means no
            // expiry, and otherwise TryCheckEndDate writes its message straight into c.
            if (b.End_Date != null && b.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(b.End_Date, out c))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            // Errors from JSON parsing, Base64 decoding in key import or Substring bounds all end
            // here, and only the message is kept.
            c = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// True while End_Date has not passed: the licence stays valid through its last day. A date
    /// that cannot be read, or one that has passed, gives false and the message in b.
    /// </summary>
    public static bool TryCheckEndDate(string a, out string b)
    {
        b = null;
        DateTime endDate;
        // The invariant culture makes a year-month-day form read the same on every machine, while
        // a day-first local form can fail or parse as a different day.
        if (!DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
        {
            b = "Fecha de fin de licencia no válida: " + a;
            return false;
        }
        // Only calendar dates are compared, against the local date. With an end date of day D, the
        // check passes through D and fails from D+1, and any time of day in End_Date is dropped.
        if (DateTime.Today > endDate.Date)
        {
            b = "Licencia caducada el " + a;
            return false;
        }
        return true;
    }

    public class TimestampHolder
    {
        public DateTime Timestamp { get; set; }
    }

    
    // ---------------- DER + ASN.1 helpers ----------------
    private class DerReader
    {
        /// <summary>
        /// The whole DER buffer; reads copy slices out of it and never change it.
        /// </summary>
        private readonly byte[] data;
        /// <summary>
        /// position and limit together decide where the next header is read and where the current
        /// scope stops; EnterSequence saves them and PopBounds restores them.
        /// </summary>
        private int position;     // current read offset
        private int limit;        // end offset of current object scope

        /// <summary>
        /// Offset just past the current element's tag and length bytes; with ContentLength it
        /// bounds that element's content.
        /// </summary>
        public int ContentStart { get; private set; }


        /// <summary>
        /// Restores the pair pushed by the matching EnterSequence, so position jumps to just after
        /// that sequence's content and limit returns to the enclosing scope. Calls must pair with
        /// EnterSequence, because Pop on an empty stack throws InvalidOperationException.
        /// </summary>
        public void PopBounds() // exit constructed scope
        {
            var state = scopes.Pop();
            position = state.Item1;
            limit = state.Item2;
            // Without this read, Tag and ContentLength would still describe the last child inside
            // the sequence just left.
            if (position < limit) ReadHeader(); // read next element header
        }
        /// <summary>
        /// Returns the BIT STRING content without its leading unused-bits byte, which must be 0
        /// here. For example, ContentLength 271 yields a 270-byte array holding the nested DER.
        /// position is not moved, so the caller follows with SkipElement or PopBounds.
        /// </summary>
        public byte[] ReadBitStringData()
        {
            if (Tag != 3) throw new Exception(StringTable.GetString91()); // not BIT STRING
                                           // first byte = number of unused bits (should be 0)
            if (data[ContentStart] != 0) throw new Exception(StringTable.GetString92()); // unexpected unused bits
            byte[] result = new byte[ContentLength - 1];
            Buffer.BlockCopy(data, ContentStart + 1, result, 0, result.Length);
            return result;
        }
        /// <summary>
        /// Checks the tag only; the identifier's value is left unread, and the caller skips it.
        /// </summary>
        public void ExpectObjectIdentifier()
        {
            ExpectTag(6); // OBJECT IDENTIFIER tag
        }

        /// <summary>
        /// Descends into the current constructed element, reading its first child next. For
        /// example, a header 30 82 01 22 at offset 0 gives ContentStart 4 and ContentLength 290, so
        /// end is 294. The pair (294, old limit) is pushed, limit becomes 294 and the first child's
        /// header is read at offset 4.
        /// </summary>
        public void EnterSequence()
        {
            int end = ContentStart + ContentLength;
            scopes.Push((end, limit));
            limit = end;
            position = ContentStart;
            // An empty sequence reads no header, so Tag and ContentLength still describe the
            // sequence itself while HasMore is false.
            if (position < limit) ReadHeader();
        }

        /// <summary>
        /// True while the read position is inside the current scope; SkipElement past the last
        /// child makes it false.
        /// </summary>
        public bool HasMore
        {
            get { return position < limit; }
        }
        public byte Tag { get; private set; }
        /// <summary>
        /// Moves past the current element's content and reads the next header. At the scope's end
        /// nothing is read, so Tag and ContentLength keep the values of the skipped element.
        /// </summary>
        public void SkipElement()
        {
            position = ContentStart + ContentLength;
            if (position < limit) ReadHeader();
        }

        /// <summary>
        /// Copies the current element's content unchanged and needs tag 2. A positive INTEGER whose
        /// top bit is set carries an extra leading 0x00 in DER, which TrimLeadingZero later
        /// removes.
        /// </summary>
        public byte[] ReadOctetStringBytes()
        {
            if (Tag != 2) throw new Exception(StringTable.GetString88()); // not INTEGER
            byte[] result = new byte[ContentLength];
            Buffer.BlockCopy(data, ContentStart, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Throws with both the expected and the actual tag formatted into the StringTable message,
        /// and the read position stays where it is.
        /// </summary>
        public void ExpectTag(byte a)
        {
            if (Tag != a)
                throw new Exception(string.Format(StringTable.GetString89(), a, Tag));
        }
        /// <summary>
        /// One saved (resume, limit) pair per open sequence; its depth equals the current nesting
        /// level.
        /// </summary>
        private readonly Stack<(int resume, int limit)> scopes
            = new Stack<(int, int)>();
        /// <summary>
        /// The first header is read at once, so Tag and ContentLength are valid as soon as the
        /// reader exists; an empty array reads nothing.
        /// </summary>
        public DerReader(byte[] a)
        {
            data = a;
            position = 0;
            limit = a.Length;
            ReadHeader(); // move to first element
        }
        /// <summary>
        /// Content length in bytes, decoded from either the short or the long length form.
        /// </summary>
        public int ContentLength { get; private set; }

        /// <summary>
        /// Reads a single-byte tag, then the length. A first length byte below 0x80 is the length
        /// itself; otherwise its low seven bits count the big-endian length bytes that follow, so
        /// 82 01 0F gives 271. position ends at ContentStart.
        /// </summary>
        private void ReadHeader() // read next element header
        {
            if (position >= limit) return;
            Tag = data[position++];
            int length = data[position++];
            if ((length & 0x80) != 0)
            {
                int octets = length & 0x7F;
                length = 0;
                // Each length byte shifts the running value left by eight bits before being ORed
                // in.
                for (int k = 0; k < octets; k++) length = (length << 8) | data[position++];
            }
            ContentLength = length;
            ContentStart = position;
        }
    }

    /// <summary>
    /// Signed licence content; JsonUtility fills these public fields from JSON keys with exactly
    /// the same names.
    /// </summary>
    [Serializable]
    public class LicensePayload
    {
        /// <summary>
        /// When true, the required-field check on the four strings below is skipped.
        /// </summary>
        public bool DEV;
        public bool PRE;
        public string URL_API;
        public string URL_Resources;
        public string AppName;
        public string Group;
        /// <summary>
        /// Read by TryCheckEndDate with the invariant culture; null or empty means the licence
        /// never expires.
        /// </summary>
        public string End_Date;
    }

    /// <summary>
    /// Top-level envelope fields; only signature is read by the verification steps.
    /// </summary>
    [Serializable]
    private class EnvelopeMinimal
    {
        /// <summary>
        /// Base64 or base64url text, possibly quoted or broken across lines, that
        /// TryDecodeSignature normalises.
        /// </summary>
        public string signature;
        public string alg;
        public string kid;
        public string hash;
    }
    /// <summary>
    /// Cuts the Base64 body between two StringTable markers, strips the separators named by two
    /// more entries, and decodes the DER key. It walks outer SEQUENCE, AlgorithmIdentifier and BIT
    /// STRING, then the inner RSAPublicKey SEQUENCE, to import modulus and exponent. Any layout
    /// mismatch throws instead of returning a status.
    /// </summary>
    private static void ImportPublicKeyPem(RSA rsa, string publicKeyPem)
    {
        int startIndex = publicKeyPem.IndexOf(StringTable.GetString101(), StringComparison.Ordinal);
        int endIndex = publicKeyPem.IndexOf(StringTable.GetString102(), StringComparison.Ordinal);
        // A missing marker throws; the file loaders catch it per file and the text methods catch
        // it in their outer handler.
        if (startIndex < 0 || endIndex < 0) { throw new Exception(StringTable.GetString103());
        }

        // The start is just past the begin marker and the length runs up to the end marker, so
        // neither marker enters the Base64 text; an end marker placed first gives a negative
        // length and Substring throws.
        string base64 = publicKeyPem.Substring(startIndex + StringTable.GetString101().Length,
                                               endIndex - (startIndex + StringTable.GetString101().Length))
                                    .Replace(StringTable.GetString104(), StringTable.GetString47())
                                    .Replace(StringTable.GetString105(), StringTable.GetString47())
                                    .Trim();

        // Invalid Base64 raises FormatException to the caller.
        byte[] spki = Convert.FromBase64String(base64);

        var r = new DerReader(spki);
        r.ExpectTag(0x30); r.EnterSequence();        // outer SPKI SEQUENCE
        r.ExpectTag(0x30); r.EnterSequence();        // AlgorithmIdentifier SEQUENCE
        r.ExpectObjectIdentifier(); r.SkipElement(); // OID
        // The NULL parameters element is optional, so it is skipped only when it is present.
        if (r.HasMore && r.Tag == 0x05) r.SkipElement(); // NULL

        // Back at the outer level, the current element is now whatever follows
        // AlgorithmIdentifier, which must be the BIT STRING.
        r.PopBounds();           // leave AlgId
        r.ExpectTag(0x03);       // BIT STRING
        byte[] rsaKeySeqDer = r.ReadBitStringData();    // inner RSAPublicKey SEQUENCE (DER)
        r.PopBounds();

        // A second reader parses the BIT STRING's content as its own DER buffer, starting at
        // offset 0.
        var k = new DerReader(rsaKeySeqDer);
        k.ExpectTag(0x30); k.EnterSequence();        // RSAPublicKey SEQUENCE
        // After EnterSequence the current element is the modulus; SkipElement then moves to the
        // exponent for the next read.
        byte[] modBytes = k.ReadOctetStringBytes();   // modulus (INTEGER)
        k.SkipElement();
        byte[] expBytes = k.ReadOctetStringBytes();    // exponent (INTEGER)
        k.PopBounds();

        // A 2048-bit modulus stored as 257 bytes with a leading 0x00 is imported as 256 bytes; an
        // exponent without a leading zero passes through unchanged.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = LicenseVerifier.TrimLeadingZero(modBytes),
            Exponent = LicenseVerifier.TrimLeadingZero(expBytes)
        });
    }

    /// <summary>
    /// Same result and error as TryLoadFirstValidLicense, with the matched file path dropped.
    /// </summary>
    public static bool TryLoadLicense(out LicensePayload outData, out string error)
    {
        string filePath;
        return LicenseVerifier.TryLoadFirstValidLicense(out outData, out error, out filePath);
    }

    /// <summary>
    /// A quick screen before slicing. It rejects empty text, any control character other than CR,
    /// LF or tab among the first 64 characters, and text whose first non-whitespace character is
    /// not '{'.
    /// </summary>
    private static bool LooksLikeJson(string a)
    {
        if (string.IsNullOrEmpty(a)) return false;

        // Reject any control characters except CR, LF, TAB
        int ctrl = 0;
        // Only the first 64 characters are scanned, so a control character further into the file
        // does not fail this screen.
        int scanLim = Math.Min(64, a.Length);
        for (int n = 0; n < scanLim; n++)
        {
            char c = a[n];
            if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') ctrl++;
        }
        if (ctrl > 0) return false;

        // Look at the first non-whitespace character
        int i = 0;
        while (i < a.Length && char.IsWhiteSpace(a[i])) i++;
        // Text made only of whitespace fails here.
        if (i >= a.Length) return false;
        return a[i] == '{';
    }
    /// <summary>
    /// Normalises the signature text and Base64-decodes it. For example, abc-_w becomes abc+/w, its
    /// length 6 leaves remainder 2, and two '=' make abc+/w==, which decodes to 4 bytes. A length
    /// with remainder 1 gets three '=' and FromBase64String rejects it.
    /// </summary>
    private static bool TryDecodeSignature(string a, out byte[] b, out string c)
    {
        b = null; c = null;
        if (string.IsNullOrWhiteSpace(a))
        {
            c = StringTable.GetString133();
            return false;
        }

        // Trimming comes first so the quote test sees the real first and last characters.
        a = a.Trim();

        // Drop surrounding quotes if present
        if (a.Length >= 2 &&
            ((a[0] == '"' && a[a.Length - 1] == '"') ||
             (a[0] == '\'' && a[a.Length - 1] == '\'')))
        {
            // Only a matching pair at both ends is removed; a lone quote stays and makes decoding
            // fail.
            a = a.Substring(1, a.Length - 2);
        }

        // Remove whitespace
        a = a.Replace(StringTable.GetString104(), StringTable.GetString47())
           .Replace(StringTable.GetString105(), StringTable.GetString47())
           .Replace(StringTable.GetString134(), StringTable.GetString47());

        // Convert base64url -> base64
        a = a.Replace('-', '+').Replace('_', '/');

        // Add missing padding
        int mod = a.Length % 4;
        // Pads up to the next multiple of four, so unpadded base64url input from other encoders is
        // accepted.
        if (mod != 0)
            a = a.PadRight(a.Length + (4 - mod), '=');

        try
        {
            b = Convert.FromBase64String(a);
            return true;
        }
        catch (Exception ex)
        {
            // Only the decoder's message is returned; callers put their own prefix in front of it.
            c = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Runs the same checks in the same order as TryParseLicenseJson and differs only in which
    /// StringTable entries supply the messages.
    /// </summary>
    public static bool TryParseLicenseText(string a, out LicensePayload b, out string c)
    {
        b = null; c = null;
        if (string.IsNullOrWhiteSpace(a)) { c = StringTable.GetString135(); return false; }

        string payload;
        string ignored;
        if (!LicenseVerifier.TryExtractPayload(a, out payload, out ignored)) { c = ignored; return false; }

        try
        {
            // Parsing the whole document here needs the nested object sliced above to be valid
            // JSON too, or an exception reaches the catch.
            var envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(a);
            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            {
                c = StringTable.GetString136();
                return false;
            }

            byte[] signature;
            string err;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            {
                c = StringTable.GetString137() + err;
                return false;
            }

            using (RSA rsa = RSA.Create())
            {
                string publicPemText = StringDecoder.GetSecondBlock();
                LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText);

                byte[] data = Encoding.UTF8.GetBytes(payload);
                // A signature made over the payload with different spacing fails here even when
                // the content is the same.
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    c = StringTable.GetString138();
                    return false;
                }

                b = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload);
                if (b == null)
                {
                    c = StringTable.GetString139();
                    return false;
                }

                if (!b.DEV)
                {
                    if (string.IsNullOrWhiteSpace(b.URL_API) ||
                        string.IsNullOrWhiteSpace(b.URL_Resources) ||
                        string.IsNullOrWhiteSpace(b.AppName) ||
                        string.IsNullOrWhiteSpace(b.Group))
                    {
                        c = StringTable.GetString140();
                        return false;
                    }
                }
            }

            // c is overwritten by TryCheckEndDate only when the date check runs.
            if (b.End_Date != null && b.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(b.End_Date, out c))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            c = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Same result as TryLoadLicense; the found path is dropped.
    /// </summary>
    public static bool TryLoadLicenseSimple(out LicensePayload outData, out string error)
    {
        string filePath;
        return LicenseVerifier.TryLoadFirstValidLicense(out outData, out error, out filePath);
    }

    /// <summary>
    /// Also forwards to TryLoadFirstValidLicense, with no different handling of errors.
    /// </summary>
    public static bool TryLoadLicenseQuiet(out LicensePayload outData, out string error)
    {
        string filePath;
        return LicenseVerifier.TryLoadFirstValidLicense(out outData, out error, out filePath);
    }


    /// <summary>
    /// Same checks, order and outcomes as TryParseLicenseJson, with messages taken from other
    /// StringTable entries.
    /// </summary>
    public static bool TryReadLicense(string a, out LicenseVerifier.LicensePayload b, out string c)
    {
        b = null; c = null;
        if (string.IsNullOrWhiteSpace(a)) { c = StringTable.GetString148(); return false; }

        string payload;
        string ignored;
        if (!LicenseVerifier.TryExtractPayload(a, out payload, out ignored)) { c = ignored; return false; }

        try
        {
            var envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(a);
            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            {
                c = StringTable.GetString149();
                return false;
            }

            byte[] signature;
            string err;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            {
                c = StringTable.GetString150() + err;
                return false;
            }

            using (RSA rsa = RSA.Create())
            {
                string publicPemText = StringDecoder.GetSecondBlock();
                LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText);

                byte[] data = Encoding.UTF8.GetBytes(payload);
                // RSA verification runs only after the signature text decoded cleanly.
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    c = StringTable.GetString151();
                    return false;
                }

                b = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload);
                if (b == null)
                {
                    c = StringTable.GetString152();
                    return false;
                }

                if (!b.DEV)
                {
                    if (string.IsNullOrWhiteSpace(b.URL_API) ||
                        string.IsNullOrWhiteSpace(b.URL_Resources) ||
                        string.IsNullOrWhiteSpace(b.AppName) ||
                        string.IsNullOrWhiteSpace(b.Group))
                    {
                        c = StringTable.GetString153();
                        return false;
                    }
                }
            }

            if (b.End_Date != null && b.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(b.End_Date, out c))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            c = ex.Message;
            return false;
        }
    }


    /// <summary>
    /// Scans the licence files next to the executable (newest first), verifies each signature
    /// and returns the first valid payload together with the path of its file.
    /// </summary>
    public static bool TryLoadFirstValidLicense(out LicensePayload outData, out string error, out string filePath)
    {
        // All three outputs are reset. After a false return, outData can still hold the payload of
        // the last file that reached deserialisation.
        outData = null; error = null; filePath = null;

        string[] paths = LicenseVerifier.FindLicenseFiles();
        // FindLicenseFiles returns an empty array when the folder is missing or holds no match, so
        // both cases report here.
        if (paths == null || paths.Length == 0)
        {
            error = StringTable.GetString154();
            return false;
        }

        // One line per rejected file, in scan order, so the final error explains each failure.
        var errs = new StringBuilder();

        // Files run newest first, and a newer file that fails does not stop an older valid one
        // from being returned.
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);

            string fileText;
            try { fileText = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString156() + ex.Message); continue; }

            // Files that are not text or do not start with an object are rejected before any
            // slicing or parsing.
            if (!LicenseVerifier.LooksLikeJson(fileText)) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString157()); continue; }

            string payload; string sliceErr;
            if (!LicenseVerifier.TryExtractPayload(fileText, out payload, out sliceErr)) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString158() + sliceErr); continue; }

            LicenseVerifier.EnvelopeMinimal envelope = null;
            // Each step has its own try, so one bad file adds a line and the loop moves on instead
            // of aborting.
            try { envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(fileText); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString159() + ex.Message); continue; }

            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString160()); continue; }

            byte[] signature; string err;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString161() + err); continue; }

            // continue inside this using still disposes rsa before the next file.
            using (var rsa = RSA.Create())
            {
                string publicPemText = StringDecoder.GetSecondBlock();
                try { LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString162() + ex.Message); continue; }

                var data = Encoding.UTF8.GetBytes(payload);

                bool ok;
                // Exceptions from VerifyData, such as a signature of unexpected length, are
                // recorded per file rather than thrown.
                try { ok = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString163() + ex.Message); continue; }

                if (!ok) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString164()); continue; }

                try { outData = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString165() + ex.Message); continue; }

                if (outData == null) { errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString166()); continue; }

                // Non-DEV payloads need all four strings before the date is checked.
                if (!outData.DEV)
                {
                    if (string.IsNullOrWhiteSpace(outData.URL_API) ||
                        string.IsNullOrWhiteSpace(outData.URL_Resources) ||
                        string.IsNullOrWhiteSpace(outData.AppName) ||
                        string.IsNullOrWhiteSpace(outData.Group))
                    {
                        errs.AppendLine(StringTable.GetString155() + name + StringTable.GetString167());
                        continue;
                    }
                }
                string expMsg = StringTable.GetString47(); // declare for out binding
                // On expiry, the message from TryCheckEndDate is appended alone, without the
                // prefix and file name used on the other error lines.
                if (outData.End_Date != null && outData.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(outData.End_Date, out expMsg))
                { errs.AppendLine(expMsg); continue; }


                // The path is set only on success, and the first fully valid file ends the scan.
                filePath = path;
                return true;
            }
        }

        // Error lines are joined with the trailing newline trimmed; the StringTable fallback
        // covers an empty builder.
        error = (errs.Length > 0 ? errs.ToString().TrimEnd() : StringTable.GetString168());
        return false;
    }

    /// <summary>
    /// The same scan and checks as TryLoadFirstValidLicense, with different StringTable prefixes
    /// per message and a different starting value for expMsg.
    /// </summary>
    public static bool TryLoadValidLicenseAlt(out LicensePayload outData, out string error, out string filePath)
    {
        outData = null; error = null; filePath = null;

        string[] paths = LicenseVerifier.FindLicenseFiles();
        if (paths == null || paths.Length == 0)
        {
            error = StringTable.GetString169();
            return false;
        }

        var errs = new StringBuilder();

        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);

            string fileText;
            try { fileText = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString170() + name + StringTable.GetString171() + ex.Message); continue; }

            if (!LicenseVerifier.LooksLikeJson(fileText)) { errs.AppendLine(StringTable.GetString172() + name + StringTable.GetString173()); continue; }

            string payload; string sliceErr;
            if (!LicenseVerifier.TryExtractPayload(fileText, out payload, out sliceErr)) { errs.AppendLine(StringTable.GetString174() + name + StringTable.GetString175() + sliceErr); continue; }

            LicenseVerifier.EnvelopeMinimal envelope = null;
            try { envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(fileText); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString176() + name + StringTable.GetString177() + ex.Message); continue; }

            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            { errs.AppendLine(StringTable.GetString178() + name + StringTable.GetString179()); continue; }

            byte[] signature; string err;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            { errs.AppendLine(StringTable.GetString180() + name + StringTable.GetString181() + err); continue; }

            // Key import happens per file, after signature decoding has succeeded.
            using (var rsa = RSA.Create())
            {
                string publicPemText = StringDecoder.GetSecondBlock();
                try { LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString182() + name + StringTable.GetString183() + ex.Message); continue; }

                var data = Encoding.UTF8.GetBytes(payload);

                bool ok;
                try { ok = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString184() + name + StringTable.GetString185() + ex.Message); continue; }

                if (!ok) { errs.AppendLine(StringTable.GetString186() + name + StringTable.GetString187()); continue; }

                try { outData = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString188() + name + StringTable.GetString189() + ex.Message); continue; }

                if (outData == null) { errs.AppendLine(StringTable.GetString190() + name + StringTable.GetString191()); continue; }

                if (!outData.DEV)
                {
                    if (string.IsNullOrWhiteSpace(outData.URL_API) ||
                        string.IsNullOrWhiteSpace(outData.URL_Resources) ||
                        string.IsNullOrWhiteSpace(outData.AppName) ||
                        string.IsNullOrWhiteSpace(outData.Group))
                    {
                        errs.AppendLine(StringTable.GetString192() + name + StringTable.GetString193());
                        continue;
                    }
                }
                string expMsg = StringTable.GetString194(); // declare for out binding
                if (outData.End_Date != null && outData.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(outData.End_Date, out expMsg))
                { errs.AppendLine(expMsg); continue; }


                // The first file that passes every check is returned together with its path.
                filePath = path;
                return true;
            }
        }

        error = (errs.Length > 0 ? errs.ToString().TrimEnd() : StringTable.GetString195());
        return false;
    }

    // Locate the JSON object that follows the bundle key in a file that may be:
    // - pretty (whitespace/newlines)
    // - compact
    // - in a different key ordering
    // Returns the full JSON object text "{...}" into 'b'.
    private static bool TryExtractPayload(string a, out string b, out string c)
    {
        b = null; c = null;
        if (string.IsNullOrEmpty(a)) { c = StringTable.GetString135(); return false; }

        // 1) find the bundle key
        int dataPos = a.IndexOf(StringTable.GetString202(), StringComparison.OrdinalIgnoreCase);
        // The key match ignores case and takes the first occurrence anywhere in the text, which
        // can include an occurrence inside an earlier string value.
        if (dataPos < 0) { c = StringTable.GetString203(); return false; }

        // 2) the ':' after the key, then the '{' (tolerates whitespace/newlines)
        int colon = a.IndexOf(':', dataPos);
        // The first ':' at or after the key's position is taken as the key's separator.
        if (colon < 0) { c = StringTable.GetString204(); return false; }

        int objStart = colon + 1;
        while (objStart < a.Length && char.IsWhiteSpace(a[objStart])) objStart++;
        // Only an object may follow the colon; an array, string, number or null is rejected.
        if (objStart >= a.Length || a[objStart] != '{') { c = StringTable.GetString205(); return false; }

        // 3) scan to matching '}' while ignoring string contents and escapes
        int i = objStart;
        // depth counts braces outside strings; the scan starts on the opening brace, so depth is 1
        // after its first character.
        int depth = 0;
        bool inStr = false;
        bool esc = false;

        for (; i < a.Length; i++)
        {
            char ch = a[i];

            if (inStr)
            {
                // The character after a backslash is consumed whatever it is, so an escaped quote
                // or backslash never ends the string.
                if (esc) { esc = false; continue; }
                if (ch == '\\') { esc = true; continue; }
                if (ch == '"') inStr = false;
                continue;
            }

            // Inside a string, braces are ignored, so text like "}" in a value leaves depth
            // untouched.
            if (ch == '"') { inStr = true; continue; }
            if (ch == '{') { depth++; continue; }
            // When depth reaches zero, i rests on the matching '}' and the loop stops there.
            if (ch == '}') { depth--; if (depth == 0) break; }
        }

        // Running off the end with depth above zero means the object never closed.
        if (depth != 0) { c = StringTable.GetString206(); return false; }

        // For example, with {"x":"}"} starting at index 10, the quoted brace is skipped and depth
        // hits 0 at index 18; the length is 18 - 10 + 1 = 9, so the slice keeps both braces.
        b = a.Substring(objStart, i - objStart + 1);
        return true;
    }

    /// <summary>
    /// Lists files matching a StringTable pattern in the parent folder of Application.dataPath, top
    /// level only, sorted newest first by last write time. A missing parent or folder yields an
    /// empty array rather than null.
    /// </summary>
    private static string[] FindLicenseFiles()
    {
        // Directory.GetParent returns null at a root, and the empty string left in its place is
        // skipped by the loop below.
        string exeDir = Directory.GetParent(Application.dataPath)?.FullName;
        string[] dirs = new string[] { exeDir ?? string.Empty };

        // UTC write times keep the newest-first order unaffected by local clock or time zone
        // changes.
        var found = new List<(string path, DateTime mtimeUtc)>();

        foreach (var dir in dirs)
        {
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir, StringTable.GetString223());
                foreach (var f in files) found.Add((f, File.GetLastWriteTimeUtc(f)));
            }
        }

        // newest first
        found.Sort((a, b) => b.mtimeUtc.CompareTo(a.mtimeUtc));

        // Only the paths are handed back, in sorted order.
        var ordered = new string[found.Count];
        for (int i = 0; i < found.Count; i++) ordered[i] = found[i].path;
        return ordered;
    }

    /// <summary>
    /// Removes one leading zero byte, the DER sign byte of a positive INTEGER. A lone 0x00 is kept,
    /// at most one byte is removed, and the same array is returned when nothing changes.
    /// </summary>
    private static byte[] TrimLeadingZero(byte[] a)
    {
        if (a.Length > 1 && a[0] == 0x00)
        {
            var t = new byte[a.Length - 1];
            Buffer.BlockCopy(a, 1, t, 0, t.Length);
            return t;
        }
        return a;
    }


    /// <summary>
    /// Same checks and order as TryParseLicenseJson, with messages from other StringTable entries.
    /// </summary>
    public static bool TryValidateLicense(string a, out LicenseVerifier.LicensePayload b, out string c)
    {
        b = null; c = null;

        if (string.IsNullOrWhiteSpace(a)) { c = StringTable.GetString249(); return false; }

        string payload, ign;
        if (!LicenseVerifier.TryExtractPayload(a, out payload, out ign)) { c = ign; return false; }

        try
        {
            var envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(a);
            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            {
                c = StringTable.GetString250(); return false;
            }

            byte[] signature; string sigErr;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out sigErr))
            {
                c = StringTable.GetString251() + sigErr; return false;
            }

            using (var rsa = RSA.Create())
            {
                string pub = StringDecoder.GetSecondBlock();
                LicenseVerifier.ImportPublicKeyPem(rsa, pub);

                var data = Encoding.UTF8.GetBytes(payload);
                // A failed match returns false; only exceptions from parsing or key import reach
                // the catch.
                if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                { c = StringTable.GetString252(); return false; }

                b = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload);
                if (b == null) { c = StringTable.GetString253(); return false; }

                if (!b.DEV)
                {
                    if (string.IsNullOrWhiteSpace(b.URL_API) ||
                        string.IsNullOrWhiteSpace(b.URL_Resources) ||
                        string.IsNullOrWhiteSpace(b.AppName) ||
                        string.IsNullOrWhiteSpace(b.Group))
                    {
                        c = StringTable.GetString254();
                        return false;
                    }
                }
            }

            if (b.End_Date != null && b.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(b.End_Date, out c))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            c = ex.Message; return false;
        }
    }


    /// <summary>
    /// The same scan and checks as TryLoadFirstValidLicense, differing only in StringTable prefixes
    /// and the starting value of expMsg.
    /// </summary>
    public static bool TryLoadValidLicenseOther(out LicensePayload outData, out string error, out string filePath)
    {
        outData = null; error = null; filePath = null;

        string[] paths = LicenseVerifier.FindLicenseFiles();
        if (paths == null || paths.Length == 0)
        {
            error = StringTable.GetString255();
            return false;
        }

        var errs = new StringBuilder();

        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);

            string fileText;
            try { fileText = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString256() + name + StringTable.GetString257() + ex.Message); continue; }

            if (!LicenseVerifier.LooksLikeJson(fileText)) { errs.AppendLine(StringTable.GetString258() + name + StringTable.GetString259()); continue; }

            string payload; string sliceErr;
            if (!LicenseVerifier.TryExtractPayload(fileText, out payload, out sliceErr)) { errs.AppendLine(StringTable.GetString260() + name + StringTable.GetString261() + sliceErr); continue; }

            LicenseVerifier.EnvelopeMinimal envelope = null;
            try { envelope = JsonUtility.FromJson<LicenseVerifier.EnvelopeMinimal>(fileText); }
            catch (Exception ex) { errs.AppendLine(StringTable.GetString262() + name + StringTable.GetString263() + ex.Message); continue; }

            if (envelope == null || string.IsNullOrEmpty(envelope.signature))
            { errs.AppendLine(StringTable.GetString264() + name + StringTable.GetString265()); continue; }

            byte[] signature; string err;
            if (!LicenseVerifier.TryDecodeSignature(envelope.signature, out signature, out err))
            { errs.AppendLine(StringTable.GetString266() + name + StringTable.GetString267() + err); continue; }

            using (var rsa = RSA.Create())
            {
                string publicPemText = StringDecoder.GetSecondBlock();
                try { LicenseVerifier.ImportPublicKeyPem(rsa, publicPemText); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString268() + name + StringTable.GetString269() + ex.Message); continue; }

                var data = Encoding.UTF8.GetBytes(payload);

                bool ok;
                try { ok = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString270() + name + StringTable.GetString271() + ex.Message); continue; }

                if (!ok) { errs.AppendLine(StringTable.GetString272() + name + StringTable.GetString273()); continue; }

                try { outData = JsonUtility.FromJson<LicenseVerifier.LicensePayload>(payload); }
                catch (Exception ex) { errs.AppendLine(StringTable.GetString274() + name + StringTable.GetString275() + ex.Message); continue; }

                if (outData == null) { errs.AppendLine(StringTable.GetString276() + name + StringTable.GetString277()); continue; }

                if (!outData.DEV)
                {
                    if (string.IsNullOrWhiteSpace(outData.URL_API) ||
                        string.IsNullOrWhiteSpace(outData.URL_Resources) ||
                        string.IsNullOrWhiteSpace(outData.AppName) ||
                        string.IsNullOrWhiteSpace(outData.Group))
                    {
                        errs.AppendLine(StringTable.GetString278() + name + StringTable.GetString279());
                        continue;
                    }
                }
                string expMsg = StringTable.GetString280(); // declare for out binding
                if (outData.End_Date != null && outData.End_Date.Length > 0 && !LicenseVerifier.TryCheckEndDate(outData.End_Date, out expMsg))
                { errs.AppendLine(expMsg); continue; }


                // The loop ends at the first file that passes every check, and its path is
                // reported.
                filePath = path;
                return true;
            }
        }

        error = (errs.Length > 0 ? errs.ToString().TrimEnd() : StringTable.GetString281());
        return false;
    }
}
