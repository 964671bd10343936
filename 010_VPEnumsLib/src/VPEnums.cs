/*
 * Static helpers and shared constants for the rest of the program. They cover fixed role and
 * root-category GUIDs, lookups from hosting region codes and provider transaction strings to names
 * or enum values, image file-name parsing and title sequence formatting, text cleanup, conversion
 * and formatting of times in an organization's zone, and hosted image path building. The nested
 * enums hold the numeric codes and bit flags the program stores. ParseImageFileName reduces a
 * bracketed number in a title to a "[]" placeholder, which FormatImageTitle later fills with "[n
 * of m]", and every text it returns goes through ValidatePlainText, which ends in
 * SingleSpaceBetweenWords. The time helpers treat MELRADEXBase.DBDateZero as a no-date marker and
 * hand it back (or an empty string when formatting) instead of converting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LandaRia;
namespace VPEnumsLib
{
    /// <summary>
    /// Every member is static and the enums are nested, so callers write VPEnums.Clubs_Flags and
    /// similar; the only data held are the GUID fields and the two image-type arrays, set once at
    /// type initialization.
    /// </summary>
    public static class VPEnums
    {
        #region "Application Constants"
        /// <summary>
        /// Each role GUID sits in a private field behind a getter-only property, so code outside
        /// the class can read it but not replace it. Matching a role is plain Guid equality, so
        /// stored role records must carry exactly these values; the same field-and-property pattern
        /// repeats down to the root category GUID.
        /// </summary>
        private static Guid _RoleId_SuperAdministrators = new Guid("7A865B40-114B-4009-A7D2-CCE7BE73A8FF");
        public static Guid RoleId_SuperAdministrators
        { get { return _RoleId_SuperAdministrators; } }
        private static Guid _RoleId_Administrators = new Guid("DC3CA276-ABF6-4962-8627-1576B221DFBD");
        public static Guid RoleId_Administrators
        { get { return _RoleId_Administrators; } }
        private static Guid _RoleId_Judges = new Guid("50E39782-2071-40BA-AEF9-749F5FC2FD26");
        public static Guid RoleId_Judges
        { get { return _RoleId_Judges; } }
        private static Guid _RoleId_CompetitionManagers = new Guid("89DAC98E-7936-4267-8096-5588DE47849C");
        public static Guid RoleId_CompetitionManagers
        { get { return _RoleId_CompetitionManagers; } }
        private static Guid _RoleId_JudgeMentor = new Guid("664074C5-EEDB-45E0-B79D-3D74A885FEFA");
        public static Guid RoleId_JudgeMentor
        { get { return _RoleId_JudgeMentor; } }
        private static Guid _RoleId_MembershipMgr = new Guid("C76C1EE3-5CE4-4066-BF43-00907CC1D9C0");
        public static Guid RoleId_MembershipMgr
        { get { return _RoleId_MembershipMgr; } }
        private static Guid _RoleId_Guests = new Guid("40F68212-68FA-4B63-B4D6-19090463FFB2");
        public static Guid RoleId_Guests
        { get { return _RoleId_Guests; } }
        private static Guid _RoleId_EventsMgr = new Guid("16DDEF30-CA19-41EF-B702-328222F35DA3");
        public static Guid RoleId_EventsMgr
        { get { return _RoleId_EventsMgr; } }
        private static Guid _RoleId_CanSendEMail = new Guid("E7274616-8D7C-4E90-9616-347E9684FB5B");
        public static Guid RoleId_CanSendEMail
        { get { return _RoleId_CanSendEMail; } }
        private static Guid _RoleId_Treasurer = new Guid("39E23C63-3807-4F9A-BD94-485EDD24E2FB");
        public static Guid RoleId_Treasurer
        { get { return _RoleId_Treasurer; } }
        private static Guid _RoleId_Members = new Guid("C303E6F7-D470-4D11-89D5-ACBCD2888B58");
        public static Guid RoleId_Members
        { get { return _RoleId_Members; } }
        private static Guid _RoleId_Moderators = new Guid("E64F8D45-A970-4230-8D5F-0DA873FE1EF2");
        public static Guid RoleId_Moderators
        { get { return _RoleId_Moderators; } }
        private static Guid _RoleId_ContentManager = new Guid("7A1F6C49-4705-471B-9F3E-97F9358DA6FC");
        public static Guid RoleId_ContentManager
        { get { return _RoleId_ContentManager; } }
        private static Guid _RoleId_DownloadManager = new Guid("7FA30EEF-7836-4CB8-8468-2533F8E0DCA4");
        public static Guid RoleId_DownloadManager
        { get { return _RoleId_DownloadManager; } }
        private static Guid _RoleId_ViewPayPal = new Guid("BF21E471-63A5-4FC1-A975-ED035214B9D8");
        public static Guid RoleId_ViewPayPal
        { get { return _RoleId_ViewPayPal; } }
        private static Guid _RoleId_Competing = new Guid("CCCA4450-6526-4028-B229-D8278626A35E");
        public static Guid RoleId_Competing
        { get { return _RoleId_Competing; } }
        private static Guid _RoleId_GroupManager = new Guid("efe7408d-cb10-4384-8df2-de517db9e692");
        public static Guid RoleId_GroupManager
        { get { return _RoleId_GroupManager; } }
        /// <summary>
        /// The Guid constructor accepts the braced form and yields the same value as the unbraced
        /// form, so the braces here do not change what callers compare against.
        /// </summary>
        private static Guid _Category_RootGUID = new Guid("{84939A05-B9D1-4E73-9287-399E05266F78}");
        public static Guid Category_RootGUID
        { get { return _Category_RootGUID; } }
        #endregion


        /// <summary>
        /// The cases match those of HostingURL one for one. HostingRegions.Unknown (9999), and any
        /// other number cast to the enum, fall to the default and get "Unknown".
        /// </summary>
        public static string HostingRegionName(HostingRegions RegionCode)
        {
            switch (RegionCode)
            {
                case HostingRegions.NorthAmerica:
                    {
                        return "North America";
                    }

                case HostingRegions.Australia:
                    {
                        return "Australia, Canberra";
                    }

                case HostingRegions.SPI:
                    {
                        return "Northwind Hosting";
                    }

                default:
                    {
                        return "Unknown";
                    }
            }
        }

        /// <summary>
        /// Returns a bare host name with no scheme or path. The default case returns the same host
        /// as SPI, so Unknown or an out-of-range region still produces a host name and never an
        /// empty string.
        /// </summary>
        public static string HostingURL(HostingRegions HostingRegion)
        {
            switch (HostingRegion)
            {
                case HostingRegions.NorthAmerica:
                    {
                        return "site.hosting.example";
                    }

                case HostingRegions.Australia:
                    {
                        return "site.hosting-au.example";
                    }

                case HostingRegions.SPI:
                    {
                        return "main.hosting.example";
                    }

                default:
                    {
                        return "main.hosting.example";
                    }
            }
        }

        /// <summary>
        /// The string switch compares exactly and is case-sensitive, with no trimming, so "Cart" or
        /// "cart " returns Unknown (0), and a null argument also reaches the default. Apart from
        /// the first case, each accepted string equals the name of the enum member it returns, so a
        /// new transaction type needs both a member in Transaction_ProviderTransTypes and a case
        /// here.
        /// </summary>
        public static Transaction_ProviderTransTypes Get_PayPal_txn_type(string txn_type)
        {
            switch (txn_type)
            {
                case "—":
                    {
                        return Transaction_ProviderTransTypes.chargeback;
                    }

                case "adjustment":
                    {
                        return Transaction_ProviderTransTypes.adjustment;
                    }

                case "cart":
                    {
                        return Transaction_ProviderTransTypes.cart;
                    }

                case "express_checkout":
                    {
                        return Transaction_ProviderTransTypes.express_checkout;
                    }

                case "masspay":
                    {
                        return Transaction_ProviderTransTypes.masspay;
                    }

                case "merch_pmt":
                    {
                        return Transaction_ProviderTransTypes.merch_pmt;
                    }

                case "mp_cancel":
                    {
                        return Transaction_ProviderTransTypes.mp_cancel;
                    }

                case "mp_signup":
                    {
                        return Transaction_ProviderTransTypes.mp_signup;
                    }

                case "new_case":
                    {
                        return Transaction_ProviderTransTypes.new_case;
                    }

                case "payout":
                    {
                        return Transaction_ProviderTransTypes.payout;
                    }

                case "pro_hosted":
                    {
                        return Transaction_ProviderTransTypes.pro_hosted;
                    }

                case "recurring_payment":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment;
                    }

                case "recurring_payment_expired":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_expired;
                    }

                case "recurring_payment_failed":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_failed;
                    }

                case "recurring_payment_profile_cancel":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_profile_cancel;
                    }

                case "recurring_payment_profile_created":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_profile_created;
                    }

                case "recurring_payment_skipped":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_skipped;
                    }

                case "recurring_payment_suspended":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_suspended;
                    }

                case "recurring_payment_suspended_due_to_max_failed_payment":
                    {
                        return Transaction_ProviderTransTypes.recurring_payment_suspended_due_to_max_failed_payment;
                    }

                case "send_money":
                    {
                        return Transaction_ProviderTransTypes.send_money;
                    }

                case "subscr_cancel":
                    {
                        return Transaction_ProviderTransTypes.subscr_cancel;
                    }

                case "subscr_eot":
                    {
                        return Transaction_ProviderTransTypes.subscr_eot;
                    }

                case "subscr_failed":
                    {
                        return Transaction_ProviderTransTypes.subscr_failed;
                    }

                case "subscr_modify":
                    {
                        return Transaction_ProviderTransTypes.subscr_modify;
                    }

                case "subscr_payment":
                    {
                        return Transaction_ProviderTransTypes.subscr_payment;
                    }

                case "subscr_signup":
                    {
                        return Transaction_ProviderTransTypes.subscr_signup;
                    }

                case "virtual_terminal":
                    {
                        return Transaction_ProviderTransTypes.virtual_terminal;
                    }

                case "web_accept":
                    {
                        return Transaction_ProviderTransTypes.web_accept;
                    }

                default:
                    {
                        return Transaction_ProviderTransTypes.Unknown;
                    }
            }

        }

        /// <summary>
        /// Puts the "[n of m]" position tag into an image title for an image that belongs to a
        /// sequence. It fills a "[]" placeholder if one exists, otherwise replaces a short
        /// bracketed number or "x of y" tag, and otherwise prepends the tag followed by a space.
        /// </summary>
        public static string FormatImageTitle(string TitleText, int SeqId, int SeqImageNum, int SeqNumImages)
        {
            // SeqId 0 means the image is not in a sequence, so the title comes back untouched,
            // even a null one or one that holds "[]". With a non-zero SeqId, a null title throws
            // NullReferenceException at the Contains test.
            if (SeqId == 0)
            {
                return TitleText;
            }
            else if (TitleText.Contains("[]"))
            {
                // Replace changes every "[]" in the title, not only the first: "Dunes [] at dusk"
                // with image 2 of 3 becomes "Dunes [2 of 3] at dusk". This is the placeholder that
                // ParseImageFileName leaves when it strips a sequence number.
                return TitleText.Replace("[]", string.Format("[{0} of {1}]", SeqImageNum, SeqNumImages));
            }
            else
            {
                // Only the first "[" in the title is examined. In "A [b] [2]" the first bracket
                // holds "b", which fails the test, so the later "[2]" is never looked at and the
                // tag is prepended instead.
                int BracketIndexStart = TitleText.IndexOf("[");
                if (BracketIndexStart >= 0)
                {
                    int BracketIndexEnd = TitleText.IndexOf("]", BracketIndexStart);
                    // The closing bracket must lie one to seven characters after the opening one,
                    // so at most six characters can sit between them. "[1 of 2]" starting at index
                    // 0 closes at index 7 and passes; a longer tag fails and the title gets a new
                    // tag prepended.
                    if (BracketIndexEnd > BracketIndexStart && BracketIndexEnd < BracketIndexStart + 8)    // Subst is 1 of 2 - allow up to 99 of 99
                    {
                        string Subst = TitleText.Substring(BracketIndexStart + 1, BracketIndexEnd - BracketIndexStart - 1);
                        int TestVal = 0;
                        // The bracket text is accepted if int.TryParse reads it (which allows a
                        // sign and surrounding whitespace, so "[-1]" or "[ 2 ]" pass) or if it
                        // contains " of ". "[v2]" passes neither and falls through to the prepend.
                        if (int.TryParse(Subst, out TestVal) || Subst.Contains(" of "))
                        {
                            // The four branches all rebuild prefix + new tag + suffix. A bracket
                            // at index 0 has no prefix, and a bracket ending the title has no
                            // suffix. For example, "Sunset [2]" with image 3 of 4 keeps the prefix
                            // "Sunset " and becomes "Sunset [3 of 4]".
                            if (BracketIndexStart == 0)
                            {
                                if (BracketIndexEnd >= TitleText.Length - 1)
                                {
                                    return string.Format("[{0} of {1}]", SeqImageNum, SeqNumImages);
                                }
                                else 
                                {
                                    // With the tag at the front and text after it, "[1 of 2]
                                    // Dunes" for image 2 of 2 becomes "[2 of 2] Dunes"; the text
                                    // after "]", including its leading space, is kept as it is.
                                    return string.Format("[{0} of {1}]", SeqImageNum, SeqNumImages) +
                                        TitleText.Substring(BracketIndexEnd + 1);
                                }
                            }
                            else
                            {
                                if (BracketIndexEnd >= TitleText.Length - 1)
                                {
                                    return TitleText.Substring(0, BracketIndexStart) +
                                        string.Format("[{0} of {1}]", SeqImageNum, SeqNumImages);
                                }
                                else
                                {
                                    // With the tag in the middle, "Dunes [1] dusk" for image 3 of
                                    // 5 becomes "Dunes [3 of 5] dusk". Text on both sides of the
                                    // old brackets is copied unchanged.
                                    return TitleText.Substring(0, BracketIndexStart) +
                                        string.Format("[{0} of {1}]", SeqImageNum, SeqNumImages) +
                                        TitleText.Substring(BracketIndexEnd + 1);
                                }
                            }
                        }
                    }
                }

                // We didn't find an existing image sequence number - prepend to the title
                return string.Format("[{0} of {1}] ", SeqImageNum, SeqNumImages) + TitleText;
            }
        }

        /// <summary>
        /// Builds one plain-text message: a fixed support paragraph, a line break, the server's
        /// current local time in the current culture's default format, a space, and the text from
        /// MELRADEXException.MELRADEX_ExceptionMessage. That text goes through ValidatePlainText,
        /// so angle brackets become square brackets and runs of spaces collapse before the message
        /// is shown.
        /// </summary>
        public static string FormatExceptionForUser(Exception ex)
        {
            return "An unexpected error occurred. Please copy/paste this error message and e-mail it to support@vendor.example with a description of what you were doing at the time of the failure. "
                + Environment.NewLine + DateTime.Now.ToString() + " " + VPEnums.ValidatePlainText(MELRADEXException.MELRADEX_ExceptionMessage(ex));
        }

        /// <summary>
        /// Converts a stored UTC time to wall-clock time in the organization's zone. The DBDateZero
        /// marker is not converted but handed back with its Kind set to Unspecified. Forcing
        /// Unspecified before ConvertTimeFromUtc matters: that call rejects a value whose Kind is
        /// Local and reads an Unspecified one as UTC, so the result does not depend on how the
        /// caller's DateTime was created.
        /// </summary>
        public static DateTime OrgLocalTime(DateTime UTCDate, TimeZoneInfo OrgTimeZone)
        {
            if (UTCDate == MELRADEXBase.DBDateZero)
            {
                return DateTime.SpecifyKind(UTCDate, DateTimeKind.Unspecified);
            }
            else
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(UTCDate, DateTimeKind.Unspecified), OrgTimeZone);
            }
        }

        /// <summary>
        /// Inverse of OrgLocalTime: turns wall-clock time in the organization's zone into UTC for
        /// storage, and passes DBDateZero back unconverted with Kind Unspecified.
        /// </summary>
        public static DateTime OrgUTCDateFromLocal(DateTime LocalDate, TimeZoneInfo OrgTimeZone)
        {
            DateTime RetDate = new DateTime();
            if (LocalDate == MELRADEXBase.DBDateZero)
            {
                return DateTime.SpecifyKind(LocalDate, DateTimeKind.Unspecified);
            }
            else
            {
                try
                {
                    // Setting Kind to Unspecified makes ConvertTimeToUtc read the value as
                    // wall-clock time in OrgTimeZone. A Local or Utc Kind would make it throw
                    // unless the zone matched that Kind.
                    RetDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(LocalDate, DateTimeKind.Unspecified), OrgTimeZone);
                }
                catch (Exception)  // Probably here due to "Invalid time for given time zone" Exception
                {
                    // A time in the hour skipped by a daylight-saving change is invalid in the
                    // zone, and ConvertTimeToUtc throws for it. The retry drops the time of day,
                    // so 02:30 on such a day becomes local midnight of that day in UTC. The catch
                    // takes any exception, and an exception from this second call reaches the
                    // caller.
                    RetDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(LocalDate.Date, DateTimeKind.Unspecified), OrgTimeZone);
                }
            }
            return RetDate;
        }

        /// <summary>
        /// Returns the local time as text followed by a space and a zone abbreviation, or an empty
        /// string for DBDateZero. A null or empty Format falls back to "g", and ToString uses the
        /// current culture, so the date and time order follows the server's culture settings.
        /// </summary>
        public static string OrgLocalTimeFormatted(DateTime UTCDate, TimeZoneInfo OrgTimeZone, string Format = "g")
        {
            string RetVal = "";
            string StdName = "";
            if (UTCDate != MELRADEXBase.DBDateZero)
            {
                if (string.IsNullOrEmpty(Format))
                {
                    Format = "g"; // General Date & Time format (short Date), Short Time format 
                }
                // This is the same conversion as OrgLocalTime, repeated here so the formatted text
                // and the daylight test use the same zone.
                DateTime LocalDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(UTCDate, DateTimeKind.Unspecified), OrgTimeZone);
                // The daylight test decides which of the two name lists below applies.
                if (OrgTimeZone.IsDaylightSavingTime(UTCDate))
                {
                    // The zone's own daylight name is the starting value. The switch then swaps in
                    // short abbreviations for a few zone IDs, matched exactly as TimeZoneInfo.Id
                    // reports them, and any other zone keeps its reported name. For example,
                    // "Central Standard Time" in summer ends with " CDT".
                    StdName = OrgTimeZone.DaylightName;
                    switch (OrgTimeZone.Id)
                    {
                        case "Pacific Standard Time":
                            StdName = "PDT";
                            break;
                        case "US Mountain Standard Time":
                        case "Mountain Standard Time":
                            StdName = "MDT";
                            break;
                        case "Central Standard Time":
                            StdName = "CDT";
                            break;
                        case "Eastern Standard Time":
                        case "US Eastern Standard Time":
                            StdName = "EDT";
                            break;
                        case "UTC":
                            StdName = "GMT";
                            break;
                    }
                    RetVal = LocalDate.ToString(Format) + " " + StdName;
                }
                else
                {
                    // In standard time the reported StandardName is the fallback, and the switch
                    // also maps "GMT Standard Time" and "Greenwich Standard Time" to "GMT". For
                    // example, "Eastern Standard Time" in winter ends with " EST".
                    StdName = OrgTimeZone.StandardName;
                    switch (OrgTimeZone.Id)
                    {
                        case "Pacific Standard Time":
                            StdName = "PST";
                            break;
                        case "US Mountain Standard Time":
                        case "Mountain Standard Time":
                            StdName = "MST";
                            break;
                        case "Central Standard Time":
                            StdName = "CST";
                            break;
                        case "Eastern Standard Time":
                        case "US Eastern Standard Time":
                            StdName = "EST";
                            break;
                        case "UTC":
                        case "GMT Standard Time":
                        case "Greenwich Standard Time":
                            StdName = "GMT";
                            break;
                    }
                    RetVal = LocalDate.ToString(Format) + " " + StdName;
                }
            }
            // RetVal is still empty here only when UTCDate was the DBDateZero marker; every other
            // path sets it.
            return RetVal;
        }

        /// <summary>
        /// This joins the items with commas. Guids are wrapped in single quotes, in upper case as
        /// the local database stores them, and all other items use ToString. An empty list gives
        /// an empty string, and a null item throws.
        /// </summary>
        public static string ListForSQLIn<T>(List<T> ItemList)
        {
            StringBuilder Builder = new StringBuilder(1024);
            foreach (T aItem in ItemList)
            {
                // The builder's length is the "not the first item" test, so commas go only between
                // items: a list of 1, 2 and 3 gives "1,2,3".
                if (Builder.Length > 0)
                {
                    Builder.Append(",");
                }
                // The type test runs on the boxed item, so it holds when T is Guid. Only Guids get
                // quotes; strings are appended bare, so a list holding "a" and "b" gives a,b with
                // no quotes at all.
                if (aItem is Guid)
                {
                    // Guid.ToString gives the hyphenated 32-hex-digit form in lower case.
                    // ToUpperInvariant turns it to upper case without regard to culture, and the
                    // quotes make each one a SQL string literal.
                    Builder.AppendFormat("'{0}'", aItem.ToString().ToUpperInvariant());
                }
                else
                {
                    Builder.Append(aItem.ToString());
                }

            }
            return Builder.ToString();
        }
        /// <summary>
        /// Splits an uploaded image file name into title, competition type/level code, author,
        /// organization, author's image id and sequence number, all returned through the ref
        /// parameters. It returns an empty string on success or an error message when the extension
        /// is not a JPEG one.
        /// </summary>
        public static string ParseImageFileName(string FileName, ref string ImageTitle,
            ref string AuthorsImageId, ref string AuthorField, ref string OrgField,
            ref string CompTypeAndLevelCode, ref int ImageSequenceNum)
        {
            string RetMessage = "";
            // Every output is cleared first, so on the early error return the caller sees empty
            // strings and a zero sequence number, never values left from an earlier call.
            ImageTitle = "";
            AuthorsImageId = "";
            AuthorField = "";
            OrgField = "";
            CompTypeAndLevelCode = "";
            ImageSequenceNum = 0;

            string SourceName = null;
            // GetExtension includes the dot and is lower-cased here, so ".JPG" is accepted. For a
            // null FileName it returns null, which becomes "", fails the check and yields the
            // error message with nothing after the colon.
            string FileExt = (Path.GetExtension(FileName) ?? "").ToLower();

            if (FileExt == ".jpg" ||
                FileExt == ".jpe" ||
                FileExt == ".jpeg")
            {
                // GetFileNameWithoutExtension also drops any directory part and only the last
                // extension, so a path ending in "Red.Dunes.jpg" gives "Red.Dunes".
                SourceName = Path.GetFileNameWithoutExtension(FileName);
            }
            else
            {
                RetMessage = "Your file name does not end with .jpg or .jpeg: " + FileName;
                return RetMessage;
            }

            // Examples:  "YankDaMule1.jpg", "YankDaMule1~Mules R Us.jpg", "YankDaMule1~My Cell~Mules R Us.jpg" (preferred format), "YankDaMule1--Mules R Us.jpg"
            SourceName = SourceName.Replace("_", " ");
            // Underscores were just turned into spaces, so "Red_Dunes" is read as "Red Dunes". A
            // leading "~" selects the code-first form, which takes precedence over "--":
            // "~A1~Dunes~Jones!abc~77" splits into "", "A1", "Dunes", "Jones!abc" and "77".
            if (SourceName.StartsWith("~"))
            {
                // This is an existing image type or a convolutedly entered image
                string[] TestNameParts = SourceName.Split(new char[] { '~' });
                // The leading "~" always produces an empty first part, so three to five parts
                // means a code and a title, plus an optional author and image id. Any other count
                // keeps the whole name, tildes included, as the title: "~Dunes" has two parts and
                // stays "~Dunes".
                if (TestNameParts.Length < 3 || TestNameParts.Length > 5)
                {
                    ImageTitle = SourceName;
                }
                else
                {
                    // The parts are trimmed of spaces only; tabs and other whitespace stay until
                    // ValidatePlainText runs at the end.
                    CompTypeAndLevelCode = (TestNameParts[1] ?? "").Trim(new char[] { ' ' });
                    ImageTitle = (TestNameParts[2] ?? "").Trim(new char[] { ' ' });
                    if (TestNameParts.Length >= 4)
                    {
                        AuthorField = (TestNameParts[3] ?? "").Trim(new char[] { ' ' });
                        if (TestNameParts.Length >= 5)
                        {
                            AuthorsImageId = (TestNameParts[4] ?? "").Trim(new char[] { ' ' });
                        }
                    }
                }
            }
            else if (SourceName.Contains("--"))
            {
                string TestDelim = "--";
                int DelimOffset = SourceName.IndexOf(TestDelim);
                if (DelimOffset >= 0)
                {
                    // The title is everything before the first "--". The rest is then searched
                    // again, so only the first two "--" act as separators.
                    ImageTitle = SourceName.Substring(0, DelimOffset).Trim(new char[] { ' ' });
                    SourceName = SourceName.Substring(DelimOffset + TestDelim.Length);
                    DelimOffset = SourceName.IndexOf(TestDelim);
                    if (DelimOffset >= 0)
                    {
                        // "Dunes--Jones--77" gives title "Dunes", author "Jones" and image id
                        // "77". Any further "--" stays inside the id, and tildes in this form are
                        // kept as ordinary text.
                        AuthorField = SourceName.Substring(0, DelimOffset).Trim(new char[] { ' ' });
                        AuthorsImageId = SourceName.Substring(DelimOffset + TestDelim.Length).Trim(new char[] { ' ' });
                    }
                    else
                    {
                        // With a single "--", as in "Dunes--Jones", everything after it is the
                        // author and the image id stays empty.
                        AuthorField = SourceName.Trim(new char[] { ' ' });
                    }
                }
                else
                {
                    ImageTitle = SourceName.Trim(new char[] { ' ' });
                }
            }
            else
            {
                // The plain form is title~author~id with the last two parts optional. Split always
                // returns at least one element, so a name with no "~" is all title. More than
                // three parts keeps the whole name, tildes included, as the title.
                string[] TestNameParts = SourceName.Split(new char[] { '~' });
                if (TestNameParts.Length < 1 || TestNameParts.Length > 3)
                {
                    ImageTitle = SourceName;
                }
                else
                {
                    ImageTitle = (TestNameParts[0] ?? "").Trim(new char[] { ' ' });
                    if (TestNameParts.Length >= 2)
                    {
                        AuthorField = (TestNameParts[1] ?? "").Trim(new char[] { ' ' });
                        if (TestNameParts.Length >= 3)
                        {
                            AuthorsImageId = (TestNameParts[2] ?? "").Trim(new char[] { ' ' });
                        }
                    }
                }
            }

            // The author field may carry an organization after its first "!", in any of the three
            // forms: "Jones!abc" gives author "Jones" and organization "ABC". ToUpper uses the
            // current culture, and spaces left before the "!" are removed later by
            // ValidatePlainText.
            int OrgDelim = AuthorField.IndexOf("!");
            if (OrgDelim >= 0)
            {
                OrgField = AuthorField.Substring(OrgDelim + 1).ToUpper();
                AuthorField = AuthorField.Substring(0, OrgDelim);
            }

            int iDex = 0;
            int JDex = 0;
            // The scan looks for a bracketed number in the title, strips its digits to leave a
            // "[]" placeholder, and records the number as ImageSequenceNum. It starts at the first
            // "[" and moves on to later ones when a bracket does not qualify.
            iDex = ImageTitle.IndexOf('[');

            while (iDex >= 0)
            {

                // The "]" search starts at the "[" itself. With no "]" after it the scan stops,
                // and the title keeps a bare "[" with ImageSequenceNum still 0.
                JDex = ImageTitle.IndexOf("]", iDex);
                if (JDex < 0)
                {
                    // If only "[" supplied, then we stop now - and have a Title with a trailing "["
                    break;
                }

                // Test for a numeric in the []
                Int32 SeqVal = 0;
                // JDex - iDex <= 5 allows at most four characters between the brackets, so "[12]"
                // qualifies and "[12345]" does not. TryParse accepts a sign and surrounding
                // whitespace, and an empty "[]" fails, so an existing placeholder is skipped.
                if ((JDex - iDex <= 5) && Int32.TryParse(ImageTitle.Substring(iDex + 1, JDex - iDex - 1), out SeqVal))
                {
                    // A negative number leaves the sequence number at 0 and the bracket text
                    // untouched. There is no break on this path, so the scan goes on to the next
                    // "[".
                    if (SeqVal < 0)
                    {
                        ImageSequenceNum = 0;
                    }
                    else
                    {
                        ImageSequenceNum = SeqVal;
                        // Removing only the digits leaves "[]" where the number was, which is the
                        // placeholder FormatImageTitle later fills.
                        ImageTitle = ImageTitle.Remove(iDex + 1, JDex - iDex - 1);
                        // A space is put before "[" when the character before it is not a space.
                        // iDex is then moved up by one so it still points at the "[" for the check
                        // after the "]".
                        if (iDex > 0 && ImageTitle.Substring(iDex - 1, 1) != " ")
                        {
                            ImageTitle = ImageTitle.Insert(iDex, " ");
                            iDex++;
                        }
                        // After the removal "]" sits at iDex + 1, so this test makes sure a
                        // character exists after it. A title ending in "[]" gets no trailing
                        // space.
                        if (iDex < ImageTitle.Length - 2)
                        {
                            // A space is added after "]" unless the next character is a space,
                            // period, comma or semicolon. Tracing "Sunset[2]Glow": "[" is at 6 and
                            // "]" at 8, so the sequence number becomes 2. The title goes to
                            // "Sunset[]Glow", then "Sunset []Glow" with iDex 7, then "Sunset []
                            // Glow".
                            if (ImageTitle.Substring(iDex + 2, 1) != " "
                                && ImageTitle.Substring(iDex + 2, 1) != "."
                                && ImageTitle.Substring(iDex + 2, 1) != ","
                                && ImageTitle.Substring(iDex + 2, 1) != ";")
                            {
                                ImageTitle = ImageTitle.Insert(iDex + 2, " ");
                            }
                        }
                        // Only the first qualifying bracket is used. Later numeric brackets stay
                        // as typed, and their numbers are not read.
                        break;
                    }
                }
                // A bracket that does not qualify is passed over. In "Dunes [v] [3]" the "[v]" is
                // skipped and "[3]" turns into "[]", giving "Dunes [v] []" with sequence number 3.
                iDex = ImageTitle.IndexOf('[', iDex + 1);

            }

            // Besides swapping angle brackets, ValidatePlainText trims each field, turns tabs into
            // spaces and collapses runs of spaces. A title made up only of spaces ends up empty.
            AuthorField = VPEnums.ValidatePlainText(AuthorField);       // < and > get replaced with [ and ] to protect html
            AuthorsImageId = VPEnums.ValidatePlainText(AuthorsImageId);   // < and > get replaced with [ and ] to protect html
            CompTypeAndLevelCode = VPEnums.ValidatePlainText(CompTypeAndLevelCode);   // < and > get replaced with [ and ] to protect html
            ImageTitle = VPEnums.ValidatePlainText(ImageTitle);        // < and > get replaced with [ and ] to protect html
            OrgField = VPEnums.ValidatePlainText(OrgField);         // < and > get replaced with [ and ] to protect html
            // Reaching this point means success, so the message is still the empty string that
            // callers test for.
            return RetMessage;
        }

        /// <summary>
        /// Cleans user-entered text for plain display. It trims the ends, turns angle brackets into
        /// square ones, turns "&amp;#" into "__" and tabs into spaces, strips leading and trailing
        /// line breaks, and collapses runs of spaces. Null input gives an empty string.
        /// </summary>
        public static string ValidatePlainText(string SourceText)
        {
            string Result = null;
            // A null source becomes empty before the builder is made. This first trim removes only
            // spaces; other whitespace at the ends is handled by the line-break loops and by the
            // Trim inside SingleSpaceBetweenWords.
            StringBuilder Builder = new StringBuilder((SourceText ?? "").Trim(new char[] { ' ' })); // We trim end blanks entered in the website
            Builder.Replace('<', '[');             // no HTML allowed so replace the <> chars
            Builder.Replace('>', ']');
            // Numeric character references lose their "&#" opener, so "&#123;" becomes "__123;"
            // and no longer reads as a reference.
            Builder.Replace("&#", "__");           // Try and stop possible encoded symbols
            // Tabs become spaces before the collapse step, so a tab between words merges with
            // nearby spaces into a single space.
            Builder.Replace('\t', ' ');            // Remove Tabs
            Result = Builder.ToString();
            // Leading line breaks are removed one at a time. Each pass drops two characters, the
            // length of a "\r\n" pair, and text of two or fewer characters that still starts with
            // a line break becomes empty, which ends the loop.
            while (Result.StartsWith(Environment.NewLine))
            {
                if (Result.Length <= 2)
                {
                    Result = "";
                }
                else
                {
                    Result = Result.Substring(2);
                }
            }
            // Trailing line breaks are removed the same way; line breaks inside the text are kept.
            while (Result.EndsWith(Environment.NewLine))
            {
                if (Result.Length <= 2)
                {
                    Result = "";
                }
                else
                {
                    Result = Result.Substring(0, Result.Length - 2);
                }
            }
            // The last step trims all whitespace from both ends and reduces every run of spaces to
            // one.
            return SingleSpaceBetweenWords(Result);
        }

        /// <summary>
        /// Trims whitespace from both ends and reduces runs of spaces to a single space: "  a   b "
        /// becomes "a b". Tabs and line breaks inside the text are not collapsed, and null gives an
        /// empty string.
        /// </summary>
        public static string SingleSpaceBetweenWords(string SourceText)
        {
            string Result = (SourceText ?? "").Trim();
            // The loop runs only when the untrimmed source holds two spaces in a row. Otherwise
            // the trimmed text is returned as it is.
            if ((SourceText ?? "").Contains("  "))
            {
                // Here if there are multiple blanks in the text - we want to strip the excess blanks
                StringBuilder Builder = new StringBuilder(Result.Length);
                bool LastWasSpace = false;
                // LastWasSpace keeps the first space of each run and skips the rest, so "a   b"
                // keeps one space between the letters.
                for (int i = 0; i < Result.Length; i++)
                {
                    if (Result.Substring(i, 1) == " ")
                    {
                        if (LastWasSpace)
                        {
                            continue;
                        }
                        else
                        {
                            LastWasSpace = true;
                        }
                    }
                    else
                    {
                        LastWasSpace = false;
                    }
                    Builder.Append(Result.Substring(i, 1));
                }
                Result = Builder.ToString();
            }
            return Result;
        }

        /// <summary>
        /// Builds a relative path under the image volume: a folder from integer division of ImageId
        /// by 10000, then the id plus "I" and the file GUID, or plus "T" for a thumbnail when
        /// FileId is Guid.Empty. ImageId 123456 gives folder 12 and names like "123456T.jpg", with
        /// the GUID in lower-case hyphenated form.
        /// </summary>
        public static string HostedImageFileName(Int32 ImageId, Guid FileId)
        {
            // Sub folders are built using ImageId / 10000
            // Thumbs are registered on ImageId "T"
            string TStr = FileId != Guid.Empty ? "I" + FileId.ToString() : "T";
            return string.Format("\\{0}\\{1}{2}.jpg", (ImageId / 10000), ImageId, TStr);
        }

        /// <summary>
        /// Same naming as HostedImageFileName, but as a blob name: it begins with "Images/", uses
        /// forward slashes and has no leading separator, so ImageId 123456 with no file GUID gives
        /// "Images/12/123456T.jpg".
        /// </summary>
        public static string HostedBlobImageFileName(Int32 ImageId, Guid FileId)
        {
            // Sub folders are built using ImageId / 10000
            // Thumbs are registered on ImageId "T"
            string TStr = FileId != Guid.Empty ? "I" + FileId.ToString() : "T";
            return string.Format("Images/{0}/{1}{2}.jpg", (ImageId / 10000), ImageId, TStr);
        }


        #region Simple Lists
        /// <summary>
        /// The two arrays line up by index with ImageTypes: Digital (0) is "E"/"Digital", Slide 1,
        /// Print 2 and Video 3. ImageTypes.NotSpecified (-1) has no entry, so it must not be used
        /// as an index.
        /// </summary>
        public static string[] ImageType_Codes = { "E", "S", "P", "V" };
        public static string[] ImageType_Names = { "Digital", "Slide", "Print", "Video" };
        #endregion

        #region Enums


        /// <summary>
        /// DisplayToFlags (15) groups the four audience bits and DisplayWhereFlags (224) the three
        /// placement bits, with AllowAck (16) between them. Masking with either one picks out its
        /// group, for example flags &amp; DisplayWhereFlags.
        /// </summary>
        [Flags]
        public enum AlertMessages_Flags
        {
            None = 0,
            DisplayToPublic = 1,
            DisplayToMembers = 2,
            DisplayToCompMgrs = 4,
            DisplayToAdmins = 8,
            DisplayToFlags = DisplayToPublic | DisplayToMembers | DisplayToCompMgrs | DisplayToAdmins,
            AllowAck = 16,
            DisplayWhereAllPages = 32,
            DisplayWhereHome = 64,
            DisplayWhereComp = 128,
            DisplayWhereFlags = DisplayWhereAllPages | DisplayWhereHome | DisplayWhereComp
        }

        [Flags]
        public enum AwardGranted_Flags
        {
            None = 0,
            MultiCompAward = 1,
            MultiLevelAward = 2
        }

        public enum Award_Flags
        {
            None = 0,
            PctToGrantAdjust = 1
        }

        /// <summary>
        /// There is no zero member, so an empty value prints as "0". Bits 16 and 4096 are not
        /// assigned, and neither are the four bits between 8388608 and 268435456.
        /// </summary>
        [Flags]
        public enum Competitions_Flags
        {
            FullCompDownloaded = 1, // Competition was copied down and is therefore static
            DoNotPostResults = 2,
            OnlyMembersView = 4,
            JudgesCannotDisqualify = 8,
            OpenToPublic = 32,
            AllowUpdatesToJudgedImages = 64,
            DisplayScores = 128,
            SuppressCalendar = 256,
            ScoringCompleted = 512,
            AwardsCompleted = 1024,
            DisplayOnlyAwards = 2048,
            HideTitlesForJudge = 8192,
            AllowPublicVoting = 16384,
            AllowMemberVoting = 32768,
            DisplayVotingResults = 65536,
            DisplayCritiquesToMembers = 131072,
            VoteYesNo = 262144,
            VoteSlider = 524288,
            VoteStars = 1048576,
            VoteLevels = 2097152,
            NormalizeScores = 4194304,
            OverrideJudgeCollaboration = 8388608,
            AllowJudgeCollaboration = 268435456,
            WebsiteJudgePreviewOnly = 536870912
        }

        /// <summary>
        /// The members take bits 1 through 131072 with no gaps, next to None (0).
        /// </summary>
        [Flags]
        public enum Competitions_Flags2
        {
            None = 0,
            SplitCompetition = 1,
            ChildCompetition = 2,
            HideNonWinningAuthors = 4,
            UseRankVoting = 8,
            RankVotingComputed = 16,
            MembersCanViewScores = 32,
            AllowGuestClubSubmits = 64,
            AllowMemberSubmits = 128,
            AllowCompSubmits = 256,
            AllowChildClubSubmits = 512,
            AllowOtherMemberSubmits = 1024,
            AllowOtherCompSubmits = 2048,
            AllocateCritiques = 4096,
            CritiquesAreRequired = 8192,
            HideMetadataFromJudges = 16384,
            AllowMemberComments = 32768,
            MemberCommentsArePublic = 65536,
            DoNotAllocateCritiques = 131072
        }

        [Flags]
        public enum CompEntryPayments_Flags
        {
            None = 0,
            CompGroup = 1,
        }

        /// <summary>
        /// There is no None member; a judge with neither bit set has the value 0, which has no
        /// name.
        /// </summary>
        [Flags]
        public enum CompetitionJudges_Flags
        {
            ScoringCompleted = 1,
            JudgeInTraining = 2
        }

        [Flags]
        public enum CompetitionLevels_Flags
        {
            None = 0,
        }

        /// <summary>
        /// The enum is backed by a byte, so 255 (NotPlaced) is the largest value that fits. HM and
        /// Winner share 101, so they compare equal, and ToString of 101 gives one name for both.
        /// </summary>
        public enum CompetitionPlaces : byte
        {
            HM1 = 90,               // 'Z' ranks below 'a'
            HM = 101,               // 'e' HM on upper case or lower case
            Winner = 101,           // 'e'
            HM_Alt = 120,           // 'x'
            Acceptance = 150,       // 'Accepted/acceptance                
            AnyAward = 199,       //Ç 'Non-accepted/or better            
            None = 200,             // '[Blank] null or other text            
            AllNotDisqualified = 219, //Ü  'All but Disqualified(for callaout only)
            Disqualified = 220,     // 'Ü Disqualified or DQ
            AllNotExcluded = 229,   //é 'All but Exclude(for callaout only)            
            Exclude = 230,          // 'é Exclude
            NotPlaced = 255         // above every place that is written
        }

        /// <summary>
        /// There is no None member; 0 means no flags are set. Some bit values (8 and 64) are
        /// unused.
        /// </summary>
        [Flags]
        public enum CompetitionTypes_Flags
        {
            NoMemberLevels = 1,
            Categories = 2,
            Team = 4,
            Prints = 16,
            Obsolete = 32,
            DisplayScores = 128,
            DisplayOnlyAwards = 256,
            UsesWildlife = 512,
            NormalizeScores = 1024,
            AllowJudgeCollaboration = 2048,
            AllowCritiqueAvgToScore = 4096,
            ShowNonWinningAuthors = 8192,
            HideJudgesNamesBeforeJudging = 16384,
            DisplayAllCompResults = 32768,
            WebsiteJudgeThumbsOnly = 65536,
            WebsiteJudgePreviewOnly = 131072,
            CritiqueOnlyCompetitions = 262144
        }

        /// <summary>
        /// Stored as a short: SumScores is 0 and AverageScores is 1.
        /// </summary>
        public enum CompetitionTypes_ScoreMethods : short
        {
            SumScores,
            AverageScores
        }

        /// <summary>
        /// The first three members take 0, 1 and 2 implicitly. The rest are set explicitly and keep
        /// ascending, with AccurateToCirca one above AccurateToYear.
        /// </summary>
        public enum CreateDateGrain : short
        {
            Unknown,
            AccurateToTime,
            AccurateToDate,
            AccurateToMonth = 30,
            AccurateTo3Months = 90,
            AccurateToYear = 365,
            AccurateToCirca = 366
        }

        /// <summary>
        /// Counting starts at 1, and later members number themselves in order up to 14 for the
        /// last. Adding a member in the middle shifts every value after it, and there is no member
        /// for 0.
        /// </summary>
        public enum Categories_Types : short
        {
            Competition = 1,
            ClubEvent,
            EMailGroup,
            Downloads,
            Products,
            ProductOption,
            ResourceLink,
            Article,
            Gallery,
            HelpVideo,
            SureSyncVideo,
            EndpointVideo,
            SQLProtectionVideo,
            MFTVideo
        }

        [Flags]
        public enum Category_Flags
        {
            None = 0,
            HideFromMembers = 1,
            HideFromPublic = 2,
        }

        /// <summary>
        /// There is no [Flags] attribute, so a combined value would print as a number rather than a
        /// list of names.
        /// </summary>
        public enum ClubEvent_Flags
        {
            None = 0,
            PayPalButtonLinked = 1,
        }

        /// <summary>
        /// ThemeFlags (-16777216) is 0xFF000000 as a 32-bit int, which reserves the top eight bits.
        /// The 0x01000000 member is the lowest of those bits, and flags &amp; ThemeFlags keeps only
        /// the theme bits. Bits 16 and 1024 are not assigned here.
        /// </summary>
        [Flags]
        public enum Clubs_Flags
        {
            FullDatasetDownloaded = 1,
            KeywordsReplace = 2,
            UseClubMembershipsTable = 4,
            NoMemberGalleries = 8,
            LogoOnly = 32,
            LogoCentered = 64,
            LogoLeft = 128,
            TraceWeb = 256,
            TraceService = 512,
            DoNotDisplayClub = 2048,
            PSAMember = 4096,
            AllowEMailAttachments = 8192,
            AllowAllMembersEMail = 16384,
            AutoApproveMembership = 32768,
            AllowMemberAccessToEMailAddresses = 65536,
            NoMemberWatermarks = 131072,
            DisplayPSALogo = 262144,
            RequireEMailAddress = 524288,
            RequirePhone = 1048576,
            ThemeFlags = -16777216,
            //  This range is used to control interface - This theme works only with IE 7+
            Theme_Needs_IE7 = 0x01000000
        }

        /// <summary>
        /// The zero member is spelled "none" in lower case here, unlike the "None" of the other
        /// enums.
        /// </summary>
        [Flags]
        public enum Clubs_Flags2
        {
            none = 0,
            AllowPermRedirect = 1,
            SystemSetupWebsite = 2,
            HideLoginButton = 4,
            UseHTTPS = 8,
            PayPalNotifyTreasurers = 16,
            PayPalNotifyTreasOnMembershipRenewalPayment = 32,
            PayPalNotifyTreasOnNewMembershipPayment = 64,
            PayPalNotifyMgrOnMembershipRenewalPayment = 128,
            PayPalNotifyMgrOnNewMembershipPayment = 256,
            PayPalAutoNewMember = 512,
            PayPalAutoMemberRenewal = 1024,
            NotifyMembershipManagersOnExpired = 2048,
            UseOnlyThumbnailsForPrintJudging = 4096,
            HideCreateAccountOnMembershipInfo = 8192,
            SAPFMember = 16384,
        }

        /// <summary>
        /// BackgroundTile is another name for SharedBackgroundTile (32), so the two test as the
        /// same bit. There is no zero member.
        /// </summary>
        [Flags]
        public enum Downloads_Flags
        {
            Image = 1,
            CanDownload = 2,
            HTML = 4,
            Document = 8,
            AddToMenu = 16,
            SharedBackgroundTile = 32,
            GlobalCSS = 64,
            BackgroundTile = SharedBackgroundTile
        }

        public enum FileLocations : int
        {
            HostingServerVolume = 0,
            HostingHotBlobs = 1,
            HostingCoolBlobs = 2
        }

        /// <summary>
        /// The large web size is derived from the web size: 540 + 260 = 800 wide and 400 + 300 =
        /// 700 high.
        /// </summary>
        public enum FitImageSizes : int
        {
            ThumbWidth = 150,  // Thumbs are 20% - 25% smaller than 200x200 icons - sized required to provide good scaled colors in picture viewer
            ThumbHeight = 150,
            WebWidth = 540,
            WebHeight = 400,
            WebLargeWidth = WebWidth + 260,
            WebLargeHeight = WebHeight + 300,
            AvatarWidth = 70,
            AvatarHeight = 70
        }

        [Flags]
        public enum Galleries_Flags
        {
            DisplayTitle = 1,
            DisplayAuthor = 2,
            DisplayAuthorID = 4,
            DisplayNotes = 8,
            DisplayGalleryDesc = 16,
            PrivateToClub = 32,
            Approved = 64,
            AllowOtherSubmitters = 128,
            AllowUpdateOfApproved = 256,
            DisplayGalleryOwner = 512,
            RandomStart = 1024,
            AutoStart = 2048,
            DisplayThumbs = 4096,
            FloatLeft = 8192,
            FloatRight = 16384,
            CenterGallery = 32768,
            SuppressWatermark = 65536,
            AllowPublicVoting = 131072,
            AllowMemberVoting = 262144,
            DisplayVotingResults = 524288,
            DisplayMetadata = 1048576,
            AllowMemberComments = 2097152
        }

        [Flags]
        public enum HelpVideo_Flags
        {
            None = 0,
            Vimeo = 1
        }

        /// <summary>
        /// Stored as a short: NorthAmerica 0, Australia 1, SPI 2, and Unknown 9999, which
        /// HostingRegionName and HostingURL send to their default cases.
        /// </summary>
        public enum HostingRegions : short
        {
            NorthAmerica,
            Australia,
            SPI,
            Unknown = 9999
        }

        [Flags]
        public enum ImageDisplayOptions
        {
            None = 0,
            NoWatermark = 1,
            Critiquing = 2,
            BlockedAccess = 4,
            RestrictedImage = 8,
            ImageNotAvailable = 16,
            OmitMetadata = 32,
            NewOptionFlags = 64
        }

        [Flags]
        public enum ImageFiles_Flags
        {
            None = 0,
            BlobStorage = 1,
        }

        public enum ImageJudging_Flags
        {
            None = 0,
            FromJudgeInTraining = 1
        }

        /// <summary>
        /// There is no [Flags] attribute even though the values are powers of two, so ForGallery |
        /// MemberCritique (6) prints as "6".
        /// </summary>
        public enum ImageReview_Flags
        {
            None = 0,
            FromJudgeInTraining = 1,
            ForGallery = 2,
            MemberCritique = 4,
            DisplayOnlyToImageAuthor = 8
        }

        /// <summary>
        /// UseFitSizes is -1, and the following members count up from 0: WebImage 0, Thumb 1,
        /// WebLarge 2, NativeSize 3, NotSet 4 and Other 5.
        /// </summary>
        public enum ImageSizes : int
        {
            /// <summary>
            /// Contains either Web size or Web Large size based on the ImageInfo flag settings
            /// </summary>
            UseFitSizes = -1,
            /// <summary>
            /// Web size which is technically Large size.
            /// </summary>
            WebImage,
            /// <summary>
            /// Thumbnail size
            /// </summary>
            Thumb,
            /// <summary>
            /// Full resolution Large size
            /// </summary>
            WebLarge,
            /// <summary>
            /// The Native size of the image
            /// </summary>
            NativeSize,
            /// <summary>
            /// This should never be set - but used as a marker to later set within the code.
            /// </summary>
            NotSet,
            /// <summary>
            /// Not used
            /// </summary>
            Other,
        }

        /// <summary>
        /// Digital to Video take 0 to 3 and match the indexes of ImageType_Codes and
        /// ImageType_Names. LastIndex shares the value 3 with Video, so it marks the last array
        /// index.
        /// </summary>
        public enum ImageTypes : short
        {
            NotSpecified = -1,
            Digital,
            Slide,
            Print,
            Video,
            LastIndex = Video
        }



        [Flags]
        public enum ImagesInCompetition_Flags
        {
            None = 0,
            Hide = 1,
            ImageHasACritique = 2,
            CritiqueRequested = 4
        }

        [Flags]
        public enum Images_Flags
        {
            None= 0,
            ImageUsageCounted = 1,
            TagsComputed = 2,
            IsMonochrome = 4,
            IsAdult = 8,
            IgnoreCreateDate = 16,
            ThumbBlobStorage = 32
        }

        [Flags]
        public enum LicensePlans_Features
        {
            DisplayAds = 1,
            DisplaySupportRequest = 2,
            RemoteJudging = 4,
            Trial = 8,
            NoCompetitions = 16,
                // Used to mean no users in a club other than supers and admins -
            CustomMenus = 32,
            SubscriptionByImageCount = 64
        }

        [Flags]
        public enum LoginOptions
        {
            None = 0,
            TraceActivity = 1,   // Login records all service and get web transactions
            TraceDatabaseChanges = 2   // Login records all database changes
        }

        [Flags]
        public enum MemberOption_Flags
        {
            None = 0
        }

        [Flags]
        public enum MemberOptionDefns_Flags
        {
            None = 0,
            SetByUser = 1,
            Required = 2
        }

        /// <summary>
        /// The data-type codes are set explicitly from 0 to 4.
        /// </summary>
        public enum MemberOption_OptionDataTypes : int
        {
            StringData = 0,
            NumericData = 1,
            DateData = 2,
            GuidData = 3,
            BooleanData = 4
        }

        /// <summary>
        /// The codes are set explicitly, and the value 1 is not assigned.
        /// </summary>
        public enum OrganizationTypes : int
        {
            PhotoClub = 0,
            Blank = 2,
            PersonalWeb = 3,
            NonCompeteClub = 4
        }

        [Flags]
        public enum PayButton_Flags
        {
            None = 0,
            NewMemberRegistration = 1,
            PayPalSmartButton = 2,
            AddToCart = 4,
            CustomerCanSetQuantity = 8,
            CustomerCanSetPrice = 16,
            MustBeMember = 32
        }

        [Flags]
        public enum PayButtonOption_Flags
        {
            None = 0,
            FullPurchase = 1,
            Associate = 2,
            UseDuration = 4,
            UseQuantity = 8,
            EnterMemo = 16
        }

        /// <summary>
        /// Stored as a short, with codes from 0 (None) to 6 (Checkout).
        /// </summary>
        public enum PayButton_ButtonTypes : short
        {
            None = 0,
            MembershipDues = 1,
            CompetitionGroupEntry = 2,
            CompetitionEntry = 3,
            EventRegistration = 4,
            Donate = 5,
            Checkout = 6
        }

        [Flags]
        public enum PayOptionValue_Flags
        {
            None = 0,
            CompetingMember = 1,
            AssociateMember = 2,

        }

        /// <summary>
        /// The values come in pairs: 1 and 2, 10 and 11, then 20 and 21.
        /// </summary>
        public enum RangeAllocation_RangeType : short
        {
            MasterClubIdAndUserId = 1,
            MasterImageId = 2,
            ClubIdAndUserIdPrimary = 10,
            ClubIdAndUserIdSecondary = 11,
            ImageIdPrimary = 20,
            ImageIdSecondary = 21,
        }

        /// <summary>
        /// The three standard comment types take 1 to 3, MaxStdCommentType is 10, and the six
        /// slider types take 11 to 16.
        /// </summary>
        public enum ReviewStdCmts_Type : int
        {
            Favorable = 1,
            Problems = 2,
            Suggestion = 3,
            MaxStdCommentType = 10,
            Slider1 = 11,
            Slider2 = 12,
            Slider3 = 13,
            Slider4 = 14,
            Slider5 = 15,
            Slider6 = 16
        }

        [Flags]
        public enum SPINetRole_Flags
        {
            None = 0,
            SelfAssign = 1,
            NotifyMgrOnChanges = 2,
            HideGroupFromSendEmail = 4
        }

        [Flags]
        public enum ShowStyle_Option1
        {
            DisplayCompLevelCode = 1,
            DisplayImageCounter = 2,
            SelectOnlyWildlife = 4,
            HideTimer = 8,
            TitleBelowImage = 16,
            UseOnlyMultiCompAwards = 32,
            DisplayUserId = 64,
            DisplayMemberId = 128,
            DisplayTitles = 256,
            DisplayTitlesInitialized = 512,
            DisplayImageBorder = 1024,
            CaptionsAtTop = 2048,
            HighContrastCaptions = 4096,
            CritiquesOverThumbs = 8192,
            DisplayCritiques = 16384,
            DisplayVoting = 32768,
            LoopShow = 65536,
            HideThumbnailTitles = 131072,
            HideThumbnailAuthors = 262144,
            WildlifeCaption = 524288,
            SortByOrigOrg = 1048576,
            MigratedToV5 = 2097152,
            DisplayCaptionFooterOutsideImage = 4194304,
        }

        [Flags]
        public enum ShowStyle_Option2
        {
            None = 0,
        }

        /// <summary>
        /// The members count up implicitly from Random (0) to ByDescAwardNumericRandom (10).
        /// </summary>
        public enum ShowStyle_SortOptions : int
        {
            // LEAVE SEQUENCE - They are used in ranges
            Random = 0,
            ByTitle,
            ByAscPlaceDescScore,
            ByDescPlaceAscScore,
            ByAuthor,
            ByRank,
            ByAuthorDesc,
            ByVotingDesc,
            ByLevelAndRandom,
            ByVotingAsc,
            ByDescAwardNumericRandom,
        }

        public enum ShowStyle_StyleTypes : short
        {
            CompetitionShow = 0,
            CompetitionJudge = 1
        }

        /// <summary>
        /// MaxRandomValue is another name for Pixelate (10). The named transitions take 1 to 10,
        /// and LayoutClip (254) and Random (255) lie outside that range.
        /// </summary>
        public enum ShowStyle_TransitionTypes : short
        {
            None = 0,
            CrossFade = 1,
            FlipWarp = 2,
            LinearFade = 3,
            MotionBlurredZoom = 4,
            Roll = 5,
            SlideAndZoom = 6,
            Wave = 7,
            MappedLight = 8,
            PerspectiveRotation = 9,
            Pixelate = 10,
            MaxRandomValue = Pixelate,
            LayoutClip = 254,
            Random = 255
        }

        /// <summary>
        /// None gets 0 implicitly as the first member. There is no [Flags] attribute, so
        /// combinations print as numbers.
        /// </summary>
        public enum Subscription_Flags
        {
            None,
            IncludeContent = 1,
            NewTopicsOnly = 2,
            Unsubscribe = 4
        }

        public enum Subscription_Types
        {
            GalleryChanges = 1,
            ForumChanges = 2,
            News = 3,
            Events = 4,
            EventRegistrations = 5,
            NewCompetition = 6
        }

        [Flags]
        public enum SyncActivity
        {
            None = 0,
            UpdatesStart = 1,
            UpdatesEnd = 2,
            UploadFromClient = 4,
            DownloadFromServer = 8,
            ApplyingChanges = 16,
            ClubGroup = 32,
            ImagesGroup = 64,
            ForceFullScan = 128,
            LastMessage = 256
        }

        public enum SystemKeywordIds : long
        {
            // OptionIds for'ed to 6 byte signatures (because generally punctuation symbols they require much fewer bits to encode into bytes
            ADULTCONTENT = 1213,
            MEDICAL = 705971,
            MONOCHROME = 784951,
            RACY = 1210,
            SPOOF = 1212,
            VIOLENCE = 1194311
        }

        /// <summary>
        /// 7680 by 4320 is the pixel ceiling. MaxFileSize works out to 20 * 1024 * 1024 = 20971520
        /// bytes.
        /// </summary>
        public enum SystemLimits : int
        {
            MaxPixelWidth = 7680,
            MaxPixelHeight = 4320,
            MaxFileSize = 20 * 1024 * 1024,   // 20 MB
            SystemOrgIds = 100
        }

        /// <summary>
        /// The only member uses the same bit (0x01000000) as the matching member of Clubs_Flags,
        /// and there is no zero member.
        /// </summary>
        [Flags]
        public enum Themes_Flags
        {
            //  This range is used to control interface - This theme works only with IE 7+
            Theme_Needs_IE7 = 0x01000000
        }

        [Flags]
        public enum Transaction_Flags
        {
            None = 0
        }

        /// <summary>
        /// Unknown is 0, and the remaining members count up implicitly to web_accept at 28.
        /// Get_PayPal_txn_type returns these values, so reordering members changes the numbers
        /// already stored.
        /// </summary>
        public enum Transaction_ProviderTransTypes : short
        {
            Unknown = 0,
            chargeback,
            adjustment,
            cart,
            express_checkout,
            masspay,
            merch_pmt,
            mp_cancel,
            mp_signup,
            new_case,
            payout,
            pro_hosted,
            recurring_payment,
            recurring_payment_expired,
            recurring_payment_failed,
            recurring_payment_profile_cancel,
            recurring_payment_profile_created,
            recurring_payment_skipped,
            recurring_payment_suspended,
            recurring_payment_suspended_due_to_max_failed_payment,
            send_money,
            subscr_cancel,
            subscr_eot,
            subscr_failed,
            subscr_modify,
            subscr_payment,
            subscr_signup,
            virtual_terminal,
            web_accept
        }

        public enum UsageEvents_UsageTypes : int
        {
            ImageInCompetition = 0,
            JudgedImage = 1,
            ImageInGallery = 2
        }

        [Flags]
        public enum UserInRole_Flags
        {
            None = 0,
            IsGroupManager = 1
        }

        [Flags]
        public enum UsersInClubs_Flags
        {
            None = 0,
            PrivateContact = 1,
            HideLargeImagesFromPublic = 2,
            HideWebImagesFromPublic = 4,
            HideLargeImagesFromAll = 8,
            HideWebImagesFromAll = 16,
            WatermarkOnlyPublicImages = 32,
            NoSubmitToParentOrg = 64,
            AutoMember = 128,
            AutoClubMember = 256,
            RequestingMembership = 512,
            AllowEventMgrAccessToContact = 1024,
            RequestingAssoMembership = 2048,
            AllowMemberAccessToEMail = 4096,
            AllowMemberAccessToPhone = 8192,
            HideParentCompetitions = 16384
        }

        [Flags]
        public enum UsersLogins_Flags
        {
            None = 0,
            GenericAccount = 1, // Set by staff to say this "person" entered by staff
            MonthView = 2, // on the calendar
            ICM3User = 4,
            DisplayPublicCompetitions = 8
        }

        [Flags]
        public enum Vote_Flags
        {
            None = 0,
            DoNotCount = 1,
        }

        /// <summary>
        /// CompetitionImage and GalleryImage share the value 2, so they compare equal and cannot be
        /// told apart once stored.
        /// </summary>
        public enum Vote_Types : int
        {
            ForumPost = 1,
            CompetitionImage = 2,
            GalleryImage = 2
        }

        [Flags]
        public enum WebContent_Flags
        {
            None = 0,
            SuperAdminOnly = 1,
            EMail = 2,
            UseMaxWidth = 4,
            NoBackgroundPanel = 8
        }

        /// <summary>
        /// The content-type codes are set explicitly and run with no gaps from HomePage (0) to
        /// GroupMembershipChanged (26).
        /// </summary>
        public enum WebContent_Types : int
        {
            HomePage = 0,
            MembershipInfo = 1,
            CompetitionEMail = 2,
            HTMLContentPage = 3,
            ContentPage = 4,
            PageHeader = 5,
            GalleryRejected = 6,
            GalleryApproved = 7,
            MembershipApproved = 8,
            EventRegistration = 9,
            EventUnregister = 10,
            NewWebsite = 11,
            MembershipRequest = 12,
            MemberNewLogin = 13,
            MemberAccepted = 14,
            PasswordRecovery = 15,
            ForumNewPosting = 16,
            ForumUpdatedPosting = 17,
            ForumNewTopic = 18,
            ForumRejectPost = 19,
            ForumApprovePost = 20,
            ForumNeedsApproval = 21,
            GalleryNeedsApproval = 22,
            MembershipRenewalReminder = 23,
            MembershipExpiredReminder = 24,
            DuplicateImagesMerged = 25,
            GroupMembershipChanged = 26
        }

        /// <summary>
        /// The event-type codes start at 1 and go up to 4; there is no member for 0.
        /// </summary>
        public enum WebLog_EventTypes
        {
            WebPageLoad = 1,
            WebService = 2,
            WebCrawler = 3,
            WebPostback = 4
        }
        #endregion

    }
}
