/*
 * Holds one contact's names, emails, three kinds of postal address, phones, notes, categories,
 * messenger and job fields and photo, with static helpers that fingerprint, compare and display
 * such records. CommonContact2CRC lays the fields out as one lettered string, folds line endings
 * in notes, sorts the categories, hashes JPEG photo bytes with MD5 and runs the UTF-8 bytes
 * through Crc32 to give lowercase hex. AreEqual checks field by field through AreStringsEqual,
 * which treats null and empty as equal and CRLF as LF. Addresses are stored in parallel arrays
 * indexed by a PostalAddressTypes value cast to int. Both helpers skip either spelling of the
 * system contacts group from GoogleSystemGroups.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace HABGSync
{
	internal class CommonContact 
	{
		/// <summary>
		/// -1 means no id yet; the HandyID setter only counts values of zero or more as set.
		/// </summary>
		private int m_handyID = -1;
		private string m_googleID;
		/// <summary>
		/// A new contact's name reads "not" "assigned" until both parts are assigned, and this also
		/// reaches the checksum and CContactDisplayString.
		/// </summary>
		private string m_FirstName = "not";
		private bool m_setGoogleID = false;
		private bool m_setHandyID = false;
		private bool m_deleted = false;
		private string m_LastName = "assigned";
		private string m_MiddleName = null;
		private string m_EmailHome;
		private string m_EmailWork;
		private string m_EmailOther;
		private EmailTypes m_PrimaryEmail;
		private string m_Website;
		/// <summary>
		/// Each address array has one slot per address kind, reached by casting a
		/// PostalAddressTypes value to int.
		/// </summary>
		private string[] m_StreetAddress = new string[3];
		private string[] m_CityAddress = new string[3];
		private string[] m_StateAddress = new string[3];
		private string[] m_ZipCodeAddress = new string[3];
		private string[] m_CountryAddress = new string[3];
		private string[] m_FormattedAddress = new string[3];
		private PostalAddressTypes m_PrimaryAddress;
		private string m_PhoneHome;
		private string m_PhoneWork;
		private string m_PhoneMobile;
		private string m_PhoneHomeFax;
		private string m_PhoneWorkFax;
		private string m_PhonePager;
		private string m_PhoneOther;
		private string m_PhoneGoogleVoice;
		private string m_PhoneMain;
		private PhoneTypes m_PrimaryPhone;
		private string m_notes;
		/// <summary>
		/// Starts as an empty list, because CommonContact2CRC and AreEqual copy it with the List
		/// constructor, which throws on null.
		/// </summary>
		private List<string> m_categories = new List<string>();
		private string m_aim;
		private string m_icq;
		private string m_company;
		private string m_jobtitle;
		private string m_department;
		private PhotoStates m_PhotoState = PhotoStates.UnknownPhotoStatus;
		private Image m_PhotoImage;
		private string m_GooglePersonUpdateTime;

		public string GoogleID
		{
			get { return m_googleID; }
			// Only a non-null value raises the flag, and nothing here lowers it, so assigning null
			// after a real id still leaves IsGoogleIDSet true.
			set
			{
				m_googleID = value;
				if (m_googleID != null)
					m_setGoogleID = true;
			}
		}

		public int HandyID
		{
			get { return m_handyID; }
			// As with GoogleID, the flag stays raised once set: assigning 5 and then -1 leaves
			// IsHandyIDSet true while HandyID returns -1.
			set
			{
				m_handyID = value;
				if (m_handyID >= 0)
					m_setHandyID = true;
			}
		}

		public bool IsGoogleIDSet
		{
			get { return m_setGoogleID; }
		}

		public bool IsHandyIDSet
		{
			get { return m_setHandyID; }
		}

		public bool Deleted
		{
			get { return m_deleted; }
			set { m_deleted = value; }
		}

		public string FirstName
		{
			get { return m_FirstName; }
			set { m_FirstName = value; }
		}

		public string MiddleName
		{
			get { return m_MiddleName; }
			set { m_MiddleName = value; }
		}

		public string LastName
		{
			get { return m_LastName; }
			set { m_LastName = value; }
		}

		public string EmailHome
		{
			get { return m_EmailHome; }
			set { m_EmailHome = value; }
		}

		public string EmailWork
		{
			get { return m_EmailWork; }
			set { m_EmailWork = value; }
		}

		public string EmailOther
		{
			get { return m_EmailOther; }
			set { m_EmailOther = value; }
		}

		public EmailTypes PrimaryEmail
		{
			get { return m_PrimaryEmail; }
			set { m_PrimaryEmail = value; }
		}

		public string Website
		{
			get { return m_Website; }
			set { m_Website = value; }
		}

		/// <summary>
		/// The setter replaces the whole array, and the address helpers index it by the enum value,
		/// so a shorter array makes them throw IndexOutOfRangeException.
		/// </summary>
		public string[] StreetAddress
		{
			get { return m_StreetAddress; }
			set { m_StreetAddress = value; }
		}

		public string[] CityAddress
		{
			get { return m_CityAddress; }
			set { m_CityAddress = value; }
		}

		public string[] StateAddress
		{
			get { return m_StateAddress; }
			set { m_StateAddress = value; }
		}

		public string[] ZipCodeAddress
		{
			get { return m_ZipCodeAddress; }
			set { m_ZipCodeAddress = value; }
		}

		public string[] CountryAddress
		{
			get { return m_CountryAddress; }
			set { m_CountryAddress = value; }
		}

		public string[] FormattedAddress
		{
			get { return m_FormattedAddress; }
			set { m_FormattedAddress = value; }
		}

		public PostalAddressTypes PrimaryAddress
		{
			get { return m_PrimaryAddress; }
			set { m_PrimaryAddress = value; }
		}

		public string PhoneHome
		{
			get { return m_PhoneHome; }
			set { m_PhoneHome = value; }
		}

		public string PhoneWork
		{
			get { return m_PhoneWork; }
			set { m_PhoneWork = value; }
		}

		public string PhoneMobile
		{
			get { return m_PhoneMobile; }
			set { m_PhoneMobile = value; }
		}

		public string PhoneHomeFax
		{
			get { return m_PhoneHomeFax; }
			set { m_PhoneHomeFax = value; }
		}

		public string PhoneWorkFax
		{
			get { return m_PhoneWorkFax; }
			set { m_PhoneWorkFax = value; }
		}

		public string PhonePager
		{
			get { return m_PhonePager; }
			set { m_PhonePager = value; }
		}

		public string PhoneOther
		{
			get { return m_PhoneOther; }
			set { m_PhoneOther = value; }
		}

		public string PhoneGoogleVoice
		{
			get { return m_PhoneGoogleVoice; }
			set { m_PhoneGoogleVoice = value; }
		}

		public string PhoneMain
		{
			get { return m_PhoneMain; }
			set { m_PhoneMain = value; }
		}

		public PhoneTypes PrimaryPhone
		{
			get { return m_PrimaryPhone; }
			set { m_PrimaryPhone = value; }
		}

		public string Notes
		{
			get { return m_notes; }
			set { m_notes = value; }
		}

		public List<string> Categories
		{
			get { return m_categories; }
			set { m_categories = value; }
		}

		public string AIM
		{
			get { return m_aim; }
			set { m_aim = value; }
		}

		public string ICQ
		{
			get { return m_icq; }
			set { m_icq = value; }
		}

		public string Company
		{
			get { return m_company; }
			set { m_company = value; }
		}

		public string JobTitle
		{
			get { return m_jobtitle; }
			set { m_jobtitle = value; }
		}

		public string Department
		{
			get { return m_department; }
			set { m_department = value; }
		}

		public PhotoStates PhotoState
		{
			get { return m_PhotoState; }
			set { m_PhotoState = value; }
		}

		public Image PhotoImage
		{
			get { return m_PhotoImage; }
			set { m_PhotoImage = value; }
		}

		public string GooglePersonUpdateTime
		{
			get { return m_GooglePersonUpdateTime; }
			set { m_GooglePersonUpdateTime = value; }
		}

		/// <summary>
		/// Initializes a new instance of the CommonContact class.
		/// </summary>
		public CommonContact()
		{
		}

		/// <summary>
		/// Joins the five structured parts with no separators: street "1 Main" and city "Town" give
		/// "1 MainTown". Only when all five are null or empty does it return the formatted address,
		/// which may itself be null.
		/// </summary>
		private static string GetAddressForCRC(CommonContact cc, PostalAddressTypes addrtype)
		{
			int arrayIndex = (int)addrtype; //array index is the same as the enum
			if (string.IsNullOrEmpty(cc.StreetAddress[arrayIndex]) &&
			string.IsNullOrEmpty(cc.CityAddress[arrayIndex]) &&
			string.IsNullOrEmpty(cc.StateAddress[arrayIndex]) &&
			string.IsNullOrEmpty(cc.ZipCodeAddress[arrayIndex]) &&
			string.IsNullOrEmpty(cc.CountryAddress[arrayIndex]))
			{ //if unstructured address data is empty, then use formattedaddress for CRC
				//used to use the label here, but that made it so you couldn't
				//use a formatted address in one and use plain without causing a modify
				return cc.FormattedAddress[arrayIndex];
			}
			else
			{
				return cc.StreetAddress[arrayIndex] + cc.CityAddress[arrayIndex] +
				cc.StateAddress[arrayIndex] + cc.ZipCodeAddress[arrayIndex] +
				cc.CountryAddress[arrayIndex];
			}
		}

		/// <summary>
		/// Every field is preceded by its own marker letter, a to z and then A, so a value that
		/// moves from one field to another changes the string. In C# a null field concatenates as
		/// nothing, so null and empty give the same checksum.
		/// </summary>
		public static string CommonContact2CRC(CommonContact cc)
		{
			string crcstring = "a" + cc.FirstName +
			 "b" + cc.MiddleName +
			 "c" + cc.LastName +
			 "d" + cc.EmailHome +
			 "e" + cc.EmailWork +
			 "f" + cc.EmailOther;

			crcstring += "g" + GetAddressForCRC(cc, PostalAddressTypes.Home) +
			 "h" + GetAddressForCRC(cc, PostalAddressTypes.Work) +
			 "i" + GetAddressForCRC(cc, PostalAddressTypes.Other);

			crcstring += "j" + cc.PhoneHome +
			 "k" + cc.PhoneWork +
			 "l" + cc.PhoneMobile +
			 "m" + cc.PhoneHomeFax +
			 "n" + cc.PhoneWorkFax +
			 "o" + cc.PhonePager +
			 "p" + cc.PhoneOther +
			 "q" + cc.PhoneGoogleVoice +
			 "r" + cc.PhoneMain;

			// Notes get the same CRLF to LF folding that AreStringsEqual applies, so line-ending
			// changes in notes leave the checksum alone.
			string tempnotes = cc.Notes;
			if (!string.IsNullOrEmpty(tempnotes))
				tempnotes = tempnotes.Replace("\r\n", "\n");
			crcstring += "s" + tempnotes;

			// Sorting a copy makes the checksum independent of category order and leaves the
			// contact's own list untouched.
			var sortedCategories = new List<string>(cc.Categories);
			sortedCategories.Sort();
			crcstring += "t";
			foreach (string category in sortedCategories)
			{
				// Both spellings of the system contacts group are left out of the checksum, as
				// AreEqual ignores them.
				if (category != GoogleSystemGroups.MyContacts && category != GoogleSystemGroups.MyContacts_PAPI)
					crcstring += category;
			}

			crcstring += "u" + cc.AIM +
				"v" + cc.ICQ +
				"w" + cc.Company +
				"x" + cc.JobTitle +
				"y" + cc.Department;

			crcstring += "z" + Enum.GetName(typeof(PhotoStates), cc.PhotoState);
			// Only in the JPEGPhoto state do the image bytes count; every other state adds just
			// its enum name after the z.
			if (cc.PhotoState == PhotoStates.JPEGPhoto)
			{
				//let's store a has as our photo data as this will save space in the CRC buffer
				//we don't want TO BIG BLOB BUFFERS LIKE THE PICTURE TO REACH THE CRC CODE
				ImageConverter converter = new ImageConverter();
				// ImageConverter turns the image into encoded bytes, and MD5 reduces them to 16
				// bytes so a large photo adds only a few characters to the string.
				var imgbytes = converter.ConvertTo(cc.PhotoImage, typeof(byte[])) as byte[];
				var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
				byte[] hash = md5.ComputeHash(imgbytes);
				// The hash bytes are decoded as UTF-8 text and appended, so a changed image
				// changes the string even though the text is not readable.
				crcstring += System.Text.Encoding.UTF8.GetString(hash);
			}

			crcstring += "A" + cc.Website;

			Crc32 crc = new Crc32();
			String rethash = String.Empty;
			// The built string is encoded as UTF-8 before hashing, so every character reaches the
			// CRC as its own bytes.
			byte[] crcstringbytes = new System.Text.UTF8Encoding().GetBytes(crcstring);
			// Each hash byte becomes two lowercase hex digits, so byte 10 gives "0a".
			foreach (byte b in crc.ComputeHash(crcstringbytes))
			{
				rethash += b.ToString("x2").ToLower();
			}
			return rethash;
		}

		/// <summary>
		/// Compares two strings and returns true if they are equivalent
		/// copes with one being null and the other being empty
		/// </summary>
		/// <param name="a">String 1</param>
		/// <param name="b">String 2</param>
		/// <returns>True if equal</returns>
		private static bool AreStringsEqual(string a, string b)
		{
			//we've gotta strip out the Windows crap if any is there ... the GcalSync just beats us to it
			if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b))
			{
				// Folding happens only when both strings are non-empty: "a\r\nb" and "a\nb"
				// compare equal. If either is null or empty, the null-as-empty check below
				// decides.
				a = a.Replace("\r\n", "\n");
				b = b.Replace("\r\n", "\n");
				return a == b;
			}
			//treats null and blank as the same
			return (a ?? String.Empty) == (b ?? String.Empty);
		}

		/// <summary>
		/// Returns false at the first field that differs. Ids, the deleted flag, the primary-type
		/// fields and GooglePersonUpdateTime take no part.
		/// </summary>
		internal static bool AreEqual(CommonContact cc1, CommonContact cc2)
		{
			if (!AreStringsEqual(cc1.FirstName, cc2.FirstName)) return false;
			if (!AreStringsEqual(cc1.MiddleName, cc2.MiddleName)) return false;
			if (!AreStringsEqual(cc1.LastName, cc2.LastName)) return false;
			if (!AreStringsEqual(cc1.EmailHome, cc2.EmailHome)) return false;
			if (!AreStringsEqual(cc1.EmailWork, cc2.EmailWork)) return false;
			if (!AreStringsEqual(cc1.EmailOther, cc2.EmailOther)) return false;
			if (!AreStringsEqual(cc1.Website, cc2.Website)) return false;
			if (!AreAddressesEqual(cc1, cc2, PostalAddressTypes.Home)) return false;
			if (!AreAddressesEqual(cc1, cc2, PostalAddressTypes.Work)) return false;
			if (!AreAddressesEqual(cc1, cc2, PostalAddressTypes.Other)) return false;
			if (!AreStringsEqual(cc1.PhoneHome, cc2.PhoneHome)) return false;
			if (!AreStringsEqual(cc1.PhoneWork, cc2.PhoneWork)) return false;
			if (!AreStringsEqual(cc1.PhoneMobile, cc2.PhoneMobile)) return false;
			if (!AreStringsEqual(cc1.PhoneHomeFax, cc2.PhoneHomeFax)) return false;
			if (!AreStringsEqual(cc1.PhoneWorkFax, cc2.PhoneWorkFax)) return false;
			if (!AreStringsEqual(cc1.PhonePager, cc2.PhonePager)) return false;
			if (!AreStringsEqual(cc1.PhoneOther, cc2.PhoneOther)) return false;
			if (!AreStringsEqual(cc1.PhoneGoogleVoice, cc2.PhoneGoogleVoice)) return false;
			if (!AreStringsEqual(cc1.PhoneMain, cc2.PhoneMain)) return false;
			if (!AreStringsEqual(cc1.Notes, cc2.Notes)) return false;

			//need to check for duplicates in source and remove from dest
			//hang onto your hats coz this could get hairy
			List<string> SourceCategories = new List<string>(cc1.Categories);
			// The categories are copied because matched entries are removed from both lists during
			// the walk.
			List<string> DestCategories = new List<string>(cc2.Categories);
			bool found;
			for (int i = 0; i < SourceCategories.Count; i++)
			{
				found = false;
				for (int j = 0; j < DestCategories.Count; j++)
				{
					// Case-insensitive, so "friends" pairs with "Friends".
					if (String.Compare(SourceCategories[i], DestCategories[j], true) == 0)
					{
						found = true;
						// After removal the next entry shifts into slot i, and the decrement makes
						// the outer loop's increment land on it again. Each source entry consumes
						// one destination entry, so ["A","A"] against ["a"] leaves one "A"
						// unmatched.
						SourceCategories.RemoveAt(i);
						--i;
						DestCategories.RemoveAt(j);
						--j;
					}
					if (found)
						break;
				}
				//now what if we didn't find it, if sourceitem == ContactsSG then its a dummy
				if (!found)
				{
					// Slot i still holds the unmatched entry here, since only matched entries are
					// removed. An unmatched system contacts group in the source is allowed.
					if (SourceCategories[i] != GoogleSystemGroups.MyContacts && SourceCategories[i] != GoogleSystemGroups.MyContacts_PAPI)
						return false;
				}
			}
			//now the categories in destination should match perfectly, but null categories are also ok
			//also the global google Contacts SG, in either of its spellings, can be ignored
			if (DestCategories.Count > 0)
			{
				// Leftover destination entries pass only if there are at most two and each is a
				// system contacts group spelling: ["Contacts","myContacts"] passes, ["Friends"]
				// fails.
				if (DestCategories.Count > 2)
					return false;
				else
				{
					if ((DestCategories[0] != GoogleSystemGroups.MyContacts && DestCategories[0] != GoogleSystemGroups.MyContacts_PAPI) || (DestCategories.Count > 1 && DestCategories[1] != GoogleSystemGroups.MyContacts && DestCategories[1] != GoogleSystemGroups.MyContacts_PAPI))
						return false;
				}
			}

			if (!AreStringsEqual(cc1.AIM, cc2.AIM)) return false;
			if (!AreStringsEqual(cc1.ICQ, cc2.ICQ)) return false;
			if (!AreStringsEqual(cc1.Company, cc2.Company)) return false;
			if (!AreStringsEqual(cc1.JobTitle, cc2.JobTitle)) return false;
			if (!AreStringsEqual(cc1.Department, cc2.Department)) return false;

			// Only the photo state is compared, not the image itself, so two different JPEG photos
			// still count as equal here though their checksums differ.
			if (cc1.PhotoState != cc2.PhotoState) return false;

			return true;
		}

		/// <summary>
		/// True if all five structured parts match, or else if the formatted addresses match. Two
		/// contacts with empty structured parts therefore match even when their formatted addresses
		/// differ.
		/// </summary>
		private static bool AreAddressesEqual(CommonContact cc1, CommonContact cc2, PostalAddressTypes addrtype)
		{
			int i = (int)addrtype; //array index is the same as the enum
			if (AreStringsEqual(cc1.StreetAddress[i], cc2.StreetAddress[i]) &&
				AreStringsEqual(cc1.CityAddress[i], cc2.CityAddress[i]) &&
				AreStringsEqual(cc1.StateAddress[i], cc2.StateAddress[i]) &&
				AreStringsEqual(cc1.ZipCodeAddress[i], cc2.ZipCodeAddress[i]) &&
				AreStringsEqual(cc1.CountryAddress[i], cc2.CountryAddress[i])) return true;
			if (AreStringsEqual(cc1.FormattedAddress[i], cc2.FormattedAddress[i])) return true;
			return false;
		}

		/// <summary>
		/// Joins the non-empty name parts with single spaces, so "Ann", null, "Lee" gives "Ann
		/// Lee". It shows "&lt;No Name&gt;" when all are empty and "null contact" for a null
		/// argument.
		/// </summary>
		public static string CContactDisplayString(CommonContact cc)
		{
			string display = "";
			if (cc == null)
			{
				display = "null contact";
			}
			else
			{
				if (!string.IsNullOrEmpty(cc.FirstName))
					display += (display.Length > 0 ? " " : "") + cc.FirstName;
				if (!string.IsNullOrEmpty(cc.MiddleName))
					display += (display.Length > 0 ? " " : "") + cc.MiddleName;
				if (!string.IsNullOrEmpty(cc.LastName))
					display += (display.Length > 0 ? " " : "") + cc.LastName;
				if (string.IsNullOrEmpty(display))
					display = "<No Name>";
			}
			return display;
		}
	}

	/// <summary>
	/// MyContacts and MyContacts_PAPI are the two spellings of the system contacts group that the
	/// checksum and AreEqual ignore; no other constant here gets special handling in the code
	/// shown.
	/// </summary>
	public class GoogleSystemGroups
	{
		public const string MyContacts_PAPI = "myContacts";
		public const string MyContacts = "Contacts";
		public const string Friends = "Friends";
		public const string Family = "Family";
		public const string CoWorkers = "Coworkers";
	}
}
