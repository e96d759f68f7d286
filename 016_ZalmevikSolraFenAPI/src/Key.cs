/*
 * Turns 24-hex-digit license strings into a license type, serial number, expiry and remaining
 * count, and keeps a COM-visible collection of such strings split into accepted and rejected
 * lists. Keys stores only the raw strings and builds a fresh Key from them on every index,
 * enumeration or invalid-key read, using the shared Licenses object's current and install times.
 * Key's constructor parses once with the FIPS algorithms when the platform enforces FIPS;
 * otherwise it tries the non-FIPS algorithms first and falls back to the FIPS ones when no type
 * results. Key comparisons in both classes ignore dashes and letter case.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Zalmevik.SolraFen.API
{
	/**
	 * License key collection object.
	 */
	[ProgId("Zalmevik.SolraFen.Keys")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class Keys : IKeys
	{
		/**
		 * License keys constructor. Invalid and duplicated keys are moved to the invalid key list.
		 */ 
		internal Keys(IList keyList, Licenses licenses)
		{
			m_licenses = licenses;
			m_keyList = keyList;
			m_invalidKeyList= new System.Collections.Generic.List<string>();
			// The caller's list is copied and then cleared and refilled in place, so the caller's
			// own IList ends up holding only the accepted keys, and later Add and Remove calls
			// change that same list object.
			ArrayList validKeys = new ArrayList(m_keyList);
			m_keyList.Clear();
			foreach (string key in validKeys)
			{
				// A null entry makes the Key constructor throw ArgumentNullException, so the whole
				// constructor fails rather than moving that entry to the invalid list.
				bool isInvalidKey = !(new Key(key, m_licenses).IsValid);
				if (!isInvalidKey)
				{
					foreach (string nextKey in m_keyList)
					{
						// Duplicates are checked only against keys already accepted, after
						// removing dashes and ignoring case, so "ab-CD" matches "ABcd". The first
						// copy stays accepted and later copies go to the invalid list.
						if (key == null || key.Length <= 0 || String.Compare(nextKey.Replace("-", null), key.Replace("-", null), true) == 0)
						{
							isInvalidKey = true;
							break;
						}
					}
				}
				if (!isInvalidKey)
				{
					m_keyList.Add(key);
				}
				else
				{
					m_invalidKeyList.Add(key);
				}
			}
		}

		/**
		  * Add license key.
		  */
		public Key Add(string key)
		{
			if (key == null || key.Length <= 0)
			{
				throw new ArgumentException("Empty key is not allowed");
			}

			// Only accepted keys are checked for duplicates, so a string that is already in the
			// invalid list can still be added once it parses as valid.
			foreach (object nextKey in m_keyList)
			{
				if (String.Compare(((string)nextKey).Replace("-", null), key.Replace("-", null), true) == 0)
				{
					throw new ArgumentException(String.Format("Key '{0}' already exists", key));
				}
			}

			Key licenseKey = new Key(key, m_licenses);
			// IsValid is false when no type was parsed, when the count is not positive, or when
			// the expiry date is before the current date. A key that parsed as an eval type but
			// has expired gets the expiry message, and every other failure gets the generic one.
			if (!licenseKey.IsValid)
			{
				if (licenseKey.IsEval)
				{
					throw new ApplicationException("License key has expired");
				}
				throw new ApplicationException("Invalid license key, or this is a non-FIPS 140 key on a system that requires FIPS 140 keys");
			}
			// The stored string is ToString's form, which for a valid key is the dashed 8-8-8
			// grouping, whatever dashes the caller supplied.
			m_keyList.Add(licenseKey.ToString());
			return licenseKey;
		}

		/**
		  * Remove license key.
		  */
		public void Remove(string key)
		{
			if (key == null || key.Length <= 0)
			{
				throw new ArgumentException("Empty key is not allowed");
			}

			string foundKey = null;
			// Remove from valid key
			foreach (string nextKey in m_keyList)
			{
				if (String.Compare(nextKey.Replace("-", null), key.Replace("-", null), true) == 0)
				{
					foundKey = nextKey;
				}
			}
			if (foundKey != null)
			{
				m_keyList.Remove(foundKey);
				return;
			}

			// Remove from invalid key
			foreach (string invalidKey in m_invalidKeyList)
			{
				if (String.Compare(invalidKey.Replace("-", null), key.Replace("-", null), true) == 0)
				{
					foundKey = invalidKey;
				}
			}
			if (foundKey != null)
			{
				m_invalidKeyList.Remove(foundKey);
				return;
			}

			// Reached only when neither list holds the key, after dashes are removed and case is
			// ignored.
			throw new ApplicationException(String.Format("Key {0} cannot be found.", key.ToString()));
		}

		/**
		  * Indexer.
		  */
		public IKey this[int i]
		{
			get
			{
				// Each read builds a new Key, so validity is evaluated again against the Licenses
				// times current at that moment. An out-of-range index throws from the underlying
				// IList.
				return new Key(m_keyList[i] as string, m_licenses);
			}
		}

		/**
		  * Count.
		  */
		public int Count
		{
			get
			{
				return m_keyList.Count;
			}
		}

		/**
		  * Enumerator.
		  */
		public IEnumerator GetEnumerator()
		{
			// The wrapper walks the list's own enumerator, so changing the list during enumeration
			// behaves the way that list's enumerator does.
			return new KeyEnumerator(m_keyList, m_licenses);
		}

		/**
		  * Invalid key enumerator.
		  */
		public IEnumerable InvalidKeys
		{
			get
			{
				// Keys are built lazily on each iteration, so rejected strings are parsed again
				// every time this is enumerated.
				foreach(string key in m_invalidKeyList)
				{
					yield return new Key(key, m_licenses);
				}
			}
		}

		/**
		  * KeyEnumerator.
		  */
		class KeyEnumerator : IEnumerator
		{
			/**
			  * Constructor
			  */
			internal KeyEnumerator(IList keyList, Licenses licenses)
			{
				m_keysEnumertor = keyList.GetEnumerator();
				m_licenses = licenses;
			}

			/**
			  * Reset the pointer.
			  */
			public void Reset()
			{
				m_keysEnumertor.Reset();
			}

			/**
			  * Get the pointer.
			  */
			public object Current
			{
				get
				{
					object ret = null;
					// An item that is not a string makes Current return null instead of throwing.
					string key = m_keysEnumertor.Current as string;
					if (key != null)
					{
						ret = new Key(key, m_licenses);
					}
					return ret;
				}
			}

			/**
			  * Get next pointer.
			  */
			public bool MoveNext()
			{
				return m_keysEnumertor.MoveNext();
			}

			IEnumerator m_keysEnumertor;
			Licenses m_licenses;
		}

		private IList m_keyList;
		private Licenses m_licenses;
		private System.Collections.Generic.List<string> m_invalidKeyList;
	}

	/**
	 * License key object.
	 */
	[ProgId("Zalmevik.SolraFen.Key")]
	[ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
	public class Key : IKey
	{
		/// <summary>
		/// Number of hex digits after dashes are removed: the first 16 are the encrypted payload
		/// and the last 8 are a check part that seeds its decryption.
		/// </summary>
		public const int KEY_LENGTH = 24;

		/**
		 * Constructor used by Licenses class only. 
		 * @param key License key.
		 * @args licenses The license collection from which the key is derived.
		 * @throws ArgumentNullException if the key is null.
		 */
		internal Key(string key, Licenses licenses) : this(key, licenses.CurrentTime, licenses.InstallTime, licenses.ToString())
		{
		}

		/**
		 * Serial number if not an eval license.
		 * @return >=0 for an integer number, < 0 for an eval.
		 */
		public int SerialNumber
		{
			get
			{
				// This is set only for non-eval types and stays 0 for eval types and for keys that
				// did not parse.
				return m_sn;
			}
		}

		/**
		 * License type.
		 * @return  See LicenseType object.
		 */
		public LicenseType Type
		{
			get
			{
				return m_type;
			}
		}

		/**
		 * Expiry date if an eval licnese.
		 * @return  Expiry date. Valid only when IsEval is true.
		 */
		public DateTime ExpiryDate
		{
			get
			{
				// Stays DateTime.MaxValue for non-eval types, so those keys never fail the expiry
				// test in IsValid.
				return m_expiry;
			}
		}

		/**
		 * Remaining server count if not an eval license.
		 * @return  Remaining server count.
		 */
		public int Count
		{
			get
			{
				// Holds int.MaxValue for unlimited eval types and the 3-digit server limit for
				// limited eval types. For other types it holds the parsed type field itself.
				return m_count;
			}
		}


		/**
		 * Check if it is an eval license.
		 * @return  true if it is eval license.
		 */
		public bool IsEval
		{
			get
			{
				return m_isEval;
			}
		}

		/**
		 * Check if a key is valid.
		 * @return  false if (a) the key type is not defined; or (b) this is eval license and expired; or (c) this is non-eval licnese and remainning server count = 0.
		 */
		public bool IsValid
		{
			get
			{
				// The expiry and the current time are both whole dates. For example, an
				// InstallEval key with a day field of 30 installed on day D stays valid through
				// day D+30 and becomes invalid on D+31.
				if (m_type == LicenseType.NotDefined || m_count <= 0 || m_expiry.Ticks < m_currentTime.Ticks)
				{
					return false;
				}
				return true;
			}
		}

		/**
		 * Validate license key.
		 * @param key License key.
		 * @param installTime License installation date.
		 * @param currentTime Current time.
		 * @return  true if the license key is valid.
		 */
		public static bool IsValidate(string key, DateTime currentTime, DateTime installTime)
		{
			// No container name is passed here, so any trace messages from parsing omit the
			// container.
			Key licenseKey = new Key(key, currentTime, installTime);
			return licenseKey.IsValid;
        }

        /**
		  * Create new key.
		  */
        public static Key GetKey(string key, Licenses licenses)
        {
            // This overload drops the container name that the internal Licenses constructor
            // passes, so trace messages for keys built here omit it.
            return GetKey(key, licenses.CurrentTime, licenses.InstallTime);
        }
        /** 
         * Create new key (with options).
		 */
        public static Key GetKey(string key, DateTime currentTime, DateTime installTime)
		{
			return new Key(key, currentTime, installTime);
		}

		/**
		 * Constructor of Key class.
		 * @param key  License string.
		 * @param currentTime  Current time.
		 * @param installTime License installation time.
		 * @throws ArgumentNullException if the key is null.
		 */
		internal Key(string key, DateTime currentTime, DateTime installTime, string licenseContainer = null)
		{
			// This is evaluated anew for every Key, and it decides which parsing passes run.
			m_isFIPSEnabled = IsFIPSEnabled();
			m_licenseContainer = licenseContainer;

			// Truncating both times to dates makes the expiry comparison whole-day based.
			DateTime dtCurrentTimePart = currentTime.Date;
			DateTime dtInstallTimePart = installTime.Date;
			if (m_isFIPSEnabled)
			{
				ParseKey(key, dtCurrentTimePart, dtInstallTimePart, true);
			}
			else
			{
				ParseKey(key, dtCurrentTimePart, dtInstallTimePart, false);
				// The second pass runs only when the first produced no type. m_type keeps whatever
				// the last pass set.
				if (Type == LicenseType.NotDefined)
				{
					ParseKey(key, dtCurrentTimePart, dtInstallTimePart, true);
				}
			}
		}

		private void ParseKey(string key, DateTime currentTime, DateTime installTime, bool isFIPS)
		{
			// Check parameters
			if (key == null)
			{
				// This throws before any field is set, so a null key never yields a Key object.
				throw new ArgumentNullException("License key cannot be null");
			}

			m_currentTime = currentTime;
			m_installTime = installTime;

			// Convert Key to raw data
			key = key.Replace("-", null);
			// The dashless form is kept and used by Equals and ToString.
			m_key = key;
			// With any other length nothing is parsed and the type stays NotDefined.
			if (key.Length == KEY_LENGTH)
			{
				try
				{
					const int bufLength = 255; // Length for RC4
					Byte[] sBox = new Byte[bufLength];
					// Non-hex characters make these parses throw FormatException, which the outer
					// catch turns into NotDefined.
					string keyData = key.Substring(0, 16);
					string checkKey1 = key.Substring(16, 8);
					long keyValue = Int64.Parse(keyData, System.Globalization.NumberStyles.HexNumber);
					Byte[] checkKeySource1 = System.BitConverter.GetBytes(Int64.Parse(checkKey1, System.Globalization.NumberStyles.HexNumber));
					Byte[] checksum1 = null;
					// The 8 bytes of the check part are hashed with keyed HMAC-SHA1 in the FIPS
					// pass and with plain SHA-1 otherwise, giving 20 bytes in both cases.
					if (isFIPS)
					{
						using (HMACSHA1 key1 = new HMACSHA1(HMAC_KEY1))
						{
							checksum1 = key1.ComputeHash(checkKeySource1);
						}
					} else {
						using (SHA1Managed key1 = new SHA1Managed())
						{
							checksum1 = key1.ComputeHash(checkKeySource1);
						}
					}

					// Encoding.ASCII turns bytes above 0x7F into '?', so the characters feeding
					// the key schedule are not the raw digest bytes.
					char[] s = System.Text.Encoding.ASCII.GetChars(checksum1);
					long sLength = s.Length;
					// Generate sBox
					for (long i = 0; i < bufLength; i++)
					{
						sBox[i] = (Byte)(i); // Buildin KeySchedulingAlgorithm( sBox as key )
					}
					long j = 0;
					// Key-scheduling step of an RC4-style cipher over a 255-entry table, with
					// every index taken modulo 255 and the 20 digest characters reused cyclically.
					for (long i = 0; i < bufLength; i++)
					{
						j = (j + (long)(sBox[i]) + (long)(s[i % sLength])) % bufLength;
						Byte tmp = sBox[i]; sBox[i] = sBox[j]; sBox[j] = tmp;
					}
					// Use RC4 to decrypt
					long m = 0;
					long n = 0;
					Byte[] input = System.BitConverter.GetBytes(keyValue);
					Byte[] output = new Byte[input.Length];
					// The 8 payload bytes are XORed with the generated keystream, and the result
					// is read back as a long.
					for (long i = 0; i < input.Length; i++)
					{
						m = (m + 1) % bufLength;
						n = (n + (long)(sBox[m])) % bufLength;
						Byte tmp = sBox[m]; sBox[m] = sBox[n]; sBox[n] = tmp;
						Byte data = input[i];
						Byte K = sBox[(sBox[m] + sBox[n]) % bufLength];
						output[i] = (Byte)(data ^ K);
					}
					long his = System.BitConverter.ToInt64(output, 0);

					// Convert Long to XXXXXXXXXXXXXXXX
					key = "0000000000000000" + System.Convert.ToString(his, 16);
					key = key.Substring(key.Length - 16);
					key += checkKey1;

					// Split the value into size values
					string encryptCodeForCheckKeyPart1 = key.Substring(0, 12);
					string encryptCodeForCheckKeyPart2 = key.Substring(12, 12);
					string encryptCodeForESTypePart = key.Substring(3, 3);
					string encryptCodeForSNPart = key.Substring(6, 6);
					string encryptCodeForExpirtDayLimitPart1 = key.Substring(3, 9);
					string encryptCodeForExpirtDayLimitPart = key.Substring(3, 6);
					string encryptCodeForServLimitPart = key.Substring(9, 3);
					Int64 chk1, chk2, expDayEvol, expDayValue;
					Int32 type, sn, expDayEval, serverLimit;
					try
					{
						chk1 = Int64.Parse(encryptCodeForCheckKeyPart1, System.Globalization.NumberStyles.HexNumber);
						chk2 = Int64.Parse(encryptCodeForCheckKeyPart2, System.Globalization.NumberStyles.HexNumber);
						type = Int32.Parse(encryptCodeForESTypePart, System.Globalization.NumberStyles.HexNumber);
						sn = Int32.Parse(encryptCodeForSNPart, System.Globalization.NumberStyles.HexNumber);
						expDayEvol = Int64.Parse(encryptCodeForExpirtDayLimitPart1, System.Globalization.NumberStyles.HexNumber);
						expDayEval = Int32.Parse(encryptCodeForExpirtDayLimitPart, System.Globalization.NumberStyles.HexNumber);
						serverLimit = Int32.Parse(encryptCodeForServLimitPart, System.Globalization.NumberStyles.HexNumber);
					}
					catch (FormatException)
					{
						// A parse failure leaves the type NotDefined, and it is traced only during
						// the FIPS pass.
						if (isFIPS)
						{
							if (string.IsNullOrEmpty(m_licenseContainer))
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}'.", m_key);
							}
							else
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}' is found under container '{1}'.", m_key, m_licenseContainer);
							}
						}
						return;
					}

					// Each half has at most 12 hex digits (48 bits), so the sum always fits in a
					// long. Its 8 bytes are the material the decryption key is derived from.
					expDayValue = chk1 + chk2;
					Byte[] aesIV = System.Convert.FromBase64String(IV_STR); // CBC mode needs an initializer.
					Byte[] input1 = System.BitConverter.GetBytes(expDayValue);
					Byte[] aesKey = null;

					// The FIPS path produces two 20-byte HMAC-SHA1 digests under two keys and
					// builds a 24-byte Triple DES key from all 20 bytes of the first and 4 of the
					// second. The other path uses the 32-byte SHA-256 digest as a Rijndael key.
					if (isFIPS)
					{
						Byte[] hmacIV = HMAC_KEY1;
						Byte[] hmacIV2 = HMAC_KEY2;
						Byte[] aesKeyAssistant;
						using (System.Security.Cryptography.HMACSHA1 key1 = new HMACSHA1(hmacIV))
						{
							aesKey = key1.ComputeHash(input1);
							key1.Key = hmacIV2;
							aesKeyAssistant = key1.ComputeHash(input1);
						}
						int LenOfFinalData = KEY_LENGTH; // Should always equals to 24 for 3DES

						// Build finalData by combining aesKey and aesKeyAssistant until to length::KEY_LENGTH
						byte[] finalData = new byte[LenOfFinalData];
						byte i = 0;
						for (byte src = 0; src < aesKey.GetLength(0); src++)
						{
							if (i >= LenOfFinalData)
								break;
							finalData[i] = aesKey[src];
							i++;
						}
						for (int k = 0; k < aesKeyAssistant.GetLength(0); k++)
						{
							if (i >= LenOfFinalData)
								break;
							finalData[i] = aesKeyAssistant[k];
							i++;
						}
						// Set byte[] to empty and new it again
						aesKey = null;
						aesKey = finalData;
					} else {
						using (SHA256Managed key1 = new SHA256Managed())
						{
							aesKey = key1.ComputeHash(input1);
						}
					}

					// Decrypted the cipher data.
					string[] cipherDataList = isFIPS ? m_3DESencryptedDataList : m_encryptedDataList;
					// Each ciphertext is tried in turn, and the first whose decrypted first four
					// bytes match a LicenseType value sets the type. A wrong key usually makes
					// decryption throw, and those exceptions go to RethrowTerminationException and
					// are otherwise ignored, so the loop moves on.
					foreach (string base64CipherData in cipherDataList)
					{
						try
						{
							using (ICryptoTransform transform = isFIPS ? (ICryptoTransform)new TripleDESCryptoServiceProvider().CreateDecryptor(aesKey, aesIV) : (ICryptoTransform)new RijndaelManaged().CreateDecryptor(aesKey, aesIV))
							{
								Byte[] cipherData = System.Convert.FromBase64String(base64CipherData);
								int decryptedValue = System.BitConverter.ToInt32(transform.TransformFinalBlock(cipherData, 0, cipherData.Length), 0);
								m_type = GetLicenseType(decryptedValue);
								if (m_type != LicenseType.NotDefined)
								{
									break;
								}
							}
						}
						catch (Exception ex)
						{
							Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(ex);
						}
					}

					if (m_type == LicenseType.NotDefined)
					{
						// On a FIPS platform the failure note suggests a non-FIPS key. Otherwise
						// only the fallback FIPS pass logs, so a first-pass failure stays silent.
						if (m_isFIPSEnabled)
						{
							if (string.IsNullOrEmpty(m_licenseContainer))
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}'. It may be a non-FIPS key.", m_key);
							}
							else
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}' is found under container '{1}'. It may be a non-FIPS key.", m_key, m_licenseContainer);
							}
						}
						else if (isFIPS)
						{
							if (string.IsNullOrEmpty(m_licenseContainer))
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}'.", m_key);
							}
							else
							{
								Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}' is found under container '{1}'.", m_key, m_licenseContainer);
							}
						}
						return;
					}

					if (m_type == LicenseType.InstallEval)
					{
						if (m_installTime < m_minInstallTime)
						{
							// This throw is inside the outer try, so it is caught there and leaves
							// the key NotDefined rather than reaching the caller.
							throw new ApplicationException(string.Format("Installation time '{0}' is too early than '{1}'", m_installTime.ToString(), m_minInstallTime.ToString()));
						}
						m_expiry = m_installTime.AddDays((double)expDayEvol);
						m_count = int.MaxValue;
						m_isEval = true;
					}
					else if (m_type == LicenseType.SpecificEval)
					{
						// Specific eval types count their days from the fixed m_baseTime instead
						// of from the install date.
						m_expiry = m_baseTime.AddDays((double)expDayEvol);
						m_count = int.MaxValue;
						m_isEval = true;
					}
					else if (m_type == LicenseType.LimitedInstallEval)
					{
						if (m_installTime < m_minInstallTime)
						{
							throw new ApplicationException(string.Format("Installation time '{0}' is too early than '{1}'", m_installTime.ToString(), m_minInstallTime.ToString()));
						}
						m_expiry = m_installTime.AddDays((double)expDayEval);
						m_count = serverLimit;
						m_isEval = true;
					}
					else if (m_type == LicenseType.LimitedSpecificEval)
					{
						m_expiry = m_baseTime.AddDays((double)expDayEval);
						m_count = serverLimit;
						m_isEval = true;
					}
					else
					{
						// For non-eval types the 3-digit type field becomes the remaining count,
						// and the serial comes from positions 6-11.
						m_count = type;
						m_sn = sn;
					}

					// This records which pass produced the type.
					m_isFIPSKey = isFIPS;
				}
				catch (Exception ex){
					Zalmevik.SolraFen.Util.Threading.WorkerThread.RethrowTerminationException(ex);
					Zalmevik.SolraFen.Util.Trace.Error("Failed to create a Key object", ex);
					if (isFIPS)
					{
						if (string.IsNullOrEmpty(m_licenseContainer))
						{
							Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}'.", m_key);
						}
						else
						{
							Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}' is found under container '{1}'.", m_key, m_licenseContainer);
						}
					}
					m_type = LicenseType.NotDefined;
				}
			}
			else
			{
				// A wrong length is logged only in the FIPS pass, so on a non-FIPS platform the
				// first pass fails silently.
				if (isFIPS)
				{
					if (string.IsNullOrEmpty(m_licenseContainer))
					{
						Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}'.", m_key);
					}
					else
					{
						Zalmevik.SolraFen.Util.Trace.Verbose("Invalid license key '{0}' is found under container '{1}'.", m_key, m_licenseContainer);
					}
				}
			}
		}

		private LicenseType GetLicenseType(int code)
		{
			LicenseType ret = LicenseType.NotDefined;
			// This is a linear scan of the defined enum values, and any code with no matching
			// value maps to NotDefined.
			foreach (LicenseType value in Enum.GetValues(typeof(LicenseType)))
			{
				if ((int)value == code)
				{
					ret = value;
					break;
				}
			}
			return ret;
		}

		internal static bool IsFIPSEnabled()
		{
			bool ret = false;
			try 
			{
				// Try FIPS algorithm
				new SHA1Managed().ComputeHash(new Byte[] { 0 });
			}
			catch (InvalidOperationException ex)
			{
				Zalmevik.SolraFen.Util.Trace.Verbose("Tested FIPS is enabled : {0}", ex);
				ret = true;
			}
			return ret;
		}

		internal bool IsSuite2013Key
		{
			get
			{
				// Eval keys keep a serial of 0, so they always return false here.
				return m_sn >= SN_SUITE_2013;
			}
		}

		public override int GetHashCode()
		{
 			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj == this)
			{
				return true;
			}

			// Two keys are equal when their dashless strings match ignoring case, regardless of
			// their parsed fields.
			return obj != null && obj is Key && String.Compare((obj as Key).m_key, m_key, true) == 0;
		}

		public override string ToString()
		{
			string key = m_key;
			if (IsValid)
			{
				// After the first insert shifts the text, index 17 falls at original position 16,
				// which gives the groups 8-8-8, for example "01234567-89ABCDEF-01234567".
				key = m_key.Insert(8, "-").Insert(17, "-");
			}
			return key;
		}
        internal bool IsFIPSKey
        {
            get
            {
                return m_isFIPSKey;
            }
        }

		/// <summary>
		/// These defaults are what a key that fails to parse reports: NotDefined type, count 0 and
		/// no expiry.
		/// </summary>
		private LicenseType m_type = LicenseType.NotDefined;
		private int m_sn = 0;
		private DateTime m_expiry = DateTime.MaxValue;
		private int m_count = 0;
		private bool m_isEval = false;
		private DateTime m_baseTime = new DateTime(2004, 1, 1);
		private DateTime m_minInstallTime = new DateTime(2005, 1, 1);
		/// <summary>
		/// These time fields are overwritten with date-only values at the start of each parse pass.
		/// </summary>
		private DateTime m_currentTime = DateTime.Now;
		private DateTime m_installTime = DateTime.MinValue;
		private string m_key = null;
		/// <summary>
		/// Base64 ciphertexts tried in order in the non-FIPS pass. The first four decrypted bytes
		/// of each are read as a license type code.
		/// </summary>
		private string[] m_encryptedDataList = new string[]
		{
			"3lEASrw5O8R/Or8pEdhEYA==",
			"vpS0ragUX/5Tf64ZfvE7Rw==",
			"TP1TdbHL9RPpwM+4K7aAYg==",
			"v6xgA99V68S5SxKXNI5Xaw==",
			"b1bhdWmnW09h1EZEcI3s6w==",
			"NoyOX5Auft5xH6rmmzSGqg==",
			"V9sTWOjPpIvODr0sTu5uPA==",
			"XY11rszngnKRs/+eAGwXVg==",
			"OgrIW3l86oYK3AgH+oGFhQ==",
			"8vjXfetSXjG1FP6X0/tlLw==",
			"0f83NLZhdJCiR6kMe3BY8A==",
			"c8LBTh8LGghOGwFmS2jOcQ==",
			"gLJJBYaHNF2P+B8ST3+i5A==",
			"9xOE7lVOIS58anDklTONFQ=="
		};
		/// <summary>
		/// The ciphertexts tried in the FIPS pass with the Triple DES key.
		/// </summary>
		private string[] m_3DESencryptedDataList = new string[]
		{
			"KrXMott7JDoGHVemkTsY+Q==",
			"nom7X6585gUbgCgGmuCbsw==",
			"isBT2aYrBbnDj/+pgw8Xfw==",
			"Q983QqfGzRar9tyhjrVHMA==",
			"6/njxPBSvjTfSLcoa3tKUQ==",
			"QFCGWkwNCyknMDuzrz0Svw==",
			"fKA6W/CEXKb398zx38uPXg==",
			"bAjtUCv1s2q1j4FLNYD+Fg==",
			"ahZ6xQEwiKvNn44HGjb9ww==",
			"lvNSawapreJhsJQ/ip+RwQ==",
			"1rQLOqwSpU9WjY99Flh1bg==",
			"nIwMJgfIQdf3Ioc4Hf0OtA==",
			"3AZyFllGkm6wB6DlDBJIDg==",
			"cCNAZcBFsytvMSAdU70bmg=="
		};

		/// <summary>
		/// This is used only in trace messages, to name where an invalid key was found.
		/// </summary>
		private string m_licenseContainer = null; // For debug only
		/// <summary>
		/// The same IV is passed to both the Rijndael and the Triple DES decryptor.
		/// </summary>
		private const string IV_STR = "BphAjT7JN62uN431ctKbCQ==";
		private const string SHA1ManagedName = "SHA1Managed";
		private const string HMACSHA1Name = "HMACSHA1";
		/// <summary>
		/// Serial threshold for IsSuite2013Key: a serial of 300000 or more returns true.
		/// </summary>
		private const int SN_SUITE_2013 = 300000;
		/// <summary>
		/// Keys for the two HMAC-SHA1 computations. The first also keys the check-part digest.
		/// </summary>
		private static readonly Byte[] HMAC_KEY1 = new Byte[] { 0x00, 0x00, 0x00, 0x00 }; // Placeholder key
		private static readonly Byte[] HMAC_KEY2 = new Byte[] { 0x00, 0x00, 0x00, 0x00 }; // Placeholder key
		private bool m_isFIPSEnabled = false;
		private bool m_isFIPSKey = false;
	}
}
