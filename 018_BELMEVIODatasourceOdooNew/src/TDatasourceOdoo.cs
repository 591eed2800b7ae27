/*
 * Reads Odoo contacts (res.partner) and leads (crm.lead) over JSON-RPC and turns each record with
 * a phone or mobile number into a twelve-column datasource row. InitializeDatasource checks the
 * settings, normalizes the base URL and logs in for a uid; ValidateGetDataRequest then asks each
 * model whether it has a mobile field, and every later query sends database, uid and password.
 * AddDatasourceRows pages through all partners and then all leads, 5000 records per request,
 * keeping offsets, counts and done flags in fields between calls. Row column order must match the
 * field order in CreateDatasourceFields.
 */
using CloudCTI.Datasource2;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace BELMEVIODatasourceOdooNew
{
    public class TDatasourceOdoo : TDatasourceBase
    {
        // ---------------------------
        // Member Variables
        // ---------------------------
        private string mBaseDomain = string.Empty;          // base url derived from mSettings.url

        /// <summary>
        /// Starts false; set by the probe in ValidateGetDataRequest and cleared when a partner
        /// query fails on the mobile field.
        /// </summary>
        private bool mEnableOdooPartnerMobileSearch = false;    // Check if res.partner entity has mobile field, it is not a default field for all instances
        /// <summary>
        /// Counts rows actually added, so records skipped for a missing id or phone are not
        /// included; summed with mLeadsFound for progress and for aIndex.
        /// </summary>
        private int mPartnersFound = 0;                         // Number of partners found in res.partner
        /// <summary>
        /// Advances by cPageSize only after a full page, so it points at the next unread position
        /// in Odoo's result order.
        /// </summary>
        private int mPartnersOffset = 0;                        // Offset to retrieve x partners in res.partner response
        /// <summary>
        /// Set true on an empty or short page; nothing in this class sets it back to false, so
        /// later AddDatasourceRows calls skip partners entirely.
        /// </summary>
        private bool mPartnersDone = false;                     // Signal that all partners have been added to datasource

        /// <summary>
        /// Probed and cleared independently of the partner flag, so one model can lack mobile while
        /// the other has it.
        /// </summary>
        private bool mEnableOdooLeadMobileSearch = false;       // Check if crm.lead entity has mobile field, it is not a default field for all instances
        private int mLeadsFound = 0;                            // Number of leads found in crm.lead response
        private int mLeadsOffset = 0;                           // Offset to retrieve x leads in crm.lead response
        private bool mLeadsDone = false;                        // Signal that all leads have been added to datasource

        private OdooSettings mSettings;                         // Web service settings for interacting with an Odoo instance
        /// <summary>
        /// Zero until OdooLogin succeeds; sent as the second execute_kw argument in every query
        /// body, so queries are meaningful only after login.
        /// </summary>
        private int mUserId;                                    // uid retrieved by logging in

        /// <summary>
        /// Also the end-of-data test: a page with fewer records than this means Odoo has nothing
        /// after it.
        /// </summary>
        private const int cPageSize = 5000;                     // How many record we query at a time from res.parter and crm.lead

        // ---------------------------
        // Overridden Functionality
        // ---------------------------
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // Partners first: each pass fetches one page and may add up to cPageSize rows, so
            // aList can overshoot aRequestSize, e.g. a request for 1000 rows can come back holding
            // 5000. The loop stops once the list is full or partners are done.
            try
            {
                while (aList.Count < aRequestSize && !mPartnersDone)
                {
                    AddDatasourceRowsPartners(aList);

                    // Progress counts rows added across both models so far, not records fetched;
                    // aTotal is passed through unchanged.
                    FireProgressInfoEvent(TDatasourceStatusEnum.sfRetrievingInfo, mPartnersFound + mLeadsFound, aTotal);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException ex)
            {
                // HTTP failures put status code, body and error into the logged message; the
                // general catch below adds the inner exception's message instead.
                LogErrorAndThrow($"Error querying partners: ResponseCode: {ex.ResponseCode} ResponseBody: {ex.ResponseBody} ResponseError: {ex.ResponseError}");
            }
            catch (Exception ex)
            {
                LogErrorAndThrow($"Error querying partners: {ex.Message}. {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }

            // Leads start only when partners are finished and the list still has room; if the
            // partner loop stopped because aList was full, this condition is already false and
            // leads wait for a later call.
            try
            {
                while (aList.Count < aRequestSize && !mLeadsDone)
                {
                    AddDatasourceRowsLeads(aList);

                    FireProgressInfoEvent(TDatasourceStatusEnum.sfRetrievingInfo, mPartnersFound + mLeadsFound, aTotal);
                }
            }
            catch (TDatasourceBase.DatasourceHttpException ex)
            {
                LogErrorAndThrow($"Error querying leads: ResponseCode: {ex.ResponseCode} ResponseBody: {ex.ResponseBody} ResponseError: {ex.ResponseError}");
            }
            catch (Exception ex)
            {
                LogErrorAndThrow($"Error querying leads: {ex.Message}. {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }

            // aIndex becomes the running total over all calls, e.g. 4800 partner rows plus 1200
            // lead rows gives 6000, not the number added by this call.
            aIndex = mPartnersFound + mLeadsFound;

            // True while either model still has pages left; false only once both done flags are
            // set.
            return !mPartnersDone || !mLeadsDone;
        }

        /// <summary>
        /// Fetches one res.partner page at mPartnersOffset, appends a row per usable record and
        /// then either advances the offset or sets mPartnersDone. aHasRetried limits the no-mobile
        /// retry to one repeat of the same page.
        /// </summary>
        protected void AddDatasourceRowsPartners(List<string[]> aList, bool aHasRetried = false)
        {
            // Rebuilt on every call because it embeds the current offset and, through
            // mEnableOdooPartnerMobileSearch, whether mobile is requested.
            string lPayload = CreateGetPartnersBody();

            // Same endpoint and request shape as the login and fields_get calls; 30 is the
            // timeout.
            HttpPost(
                $"{mBaseDomain}/jsonrpc",
                lPayload,
                "application/json",
                Encoding.UTF8,
                null,
                "application/json",
                null,
                30,
                out string lResponseBody);

            // A null lResponse passes the ?. checks below and lands in the done branch, ending
            // partner paging.
            GetOdooPartnersResponse lResponse = JsonConvert.DeserializeObject<GetOdooPartnersResponse>(lResponseBody);

            if (!string.IsNullOrWhiteSpace(lResponse?.error?.data?.message))
            {
                // The mobile field may not be available for some instances
                if (lResponse.error.data.message.Contains("mobile") && mEnableOdooPartnerMobileSearch && !aHasRetried)
                {
                    mEnableOdooPartnerMobileSearch = false;
                    // The nested call rebuilds the body without mobile; aHasRetried being true
                    // plus the cleared flag stop any further recursion.
                    AddDatasourceRowsPartners(aList, true);
                    return;
                }

                // Any other error, or a second mobile error, propagates to the partner catch in
                // AddDatasourceRows.
                throw new Exception(lResponse.error.data.message);
            }

            // Also ends paging when the total is an exact multiple of cPageSize: with 10000
            // partners the third request returns an empty page.
            if (lResponse?.result == null || lResponse.result.Count == 0)
            {
                // No partners left to retrieve, signal done
                mPartnersDone = true;
            }
            else
            {
                // Iterate over result and add to datasource rows
                foreach (var lItem in lResponse.result)
                {
                    // Per-record try so one bad record is logged and skipped without losing the
                    // rest of the page.
                    try
                    {
                        // Records without an id are dropped without a log entry and are not
                        // counted.
                        if (lItem?.id != null)
                        {
                            // Odoo returns false for some of the possible null values (phone, mobile, function, email, user_id)
                            string lPhone = ValidateOdooResponseField(lItem.phone);
                            // With the flag off, mobile was not requested, so it is forced empty
                            // rather than read.
                            string lMobile = mEnableOdooPartnerMobileSearch ? ValidateOdooResponseField(lItem.mobile) : string.Empty;

                            // We don't want partners that have no phone number
                            if (string.IsNullOrWhiteSpace(lPhone) &&
                                string.IsNullOrWhiteSpace(lMobile))
                            {
                                // Skipped records are not counted in mPartnersFound, but the
                                // offset still moves by the full page, since paging uses
                                // result.Count.
                                continue;
                            }

                            string lIdentifier = $"{lItem.id}";
                            string lDisplayName = ValidateOdooResponseField(lItem.display_name);
                            // Link to the record in the Odoo web client, e.g. id 42 gives
                            // <base>/web#id=42&model=res.partner.
                            string lPopUpUri = $"{mBaseDomain}/web#id={lIdentifier}&model=res.partner";
                            string lFunction = ValidateOdooResponseField(lItem.function);
                            string lCity = ValidateOdooResponseField(lItem.city);
                            // Joins both street lines with a space; Trim removes the gap when
                            // street2 is blank, e.g. "Main St 5" and false give "Main St 5".
                            string lStreet = $"{ValidateOdooResponseField(lItem.street)} {ValidateOdooResponseField(lItem.street2)}".Trim();
                            string lZip = ValidateOdooResponseField(lItem.zip);
                            string lCountryCode = ValidateOdooResponseField(lItem.country_code);
                            string lEmail = ValidateOdooResponseField(lItem.email);
                            // Salesperson display name taken from the user_id pair, or empty when
                            // unassigned.
                            string lUserId = ValidateOdooResponseUserIdField(lItem.user_id);

                            // Add row
                            aList.Add(new List<string>()
                            {
                                lIdentifier,
                                lDisplayName,
                                lPhone,
                                lMobile,
                                lPopUpUri,
                                lFunction,
                                lCity,
                                lStreet,
                                lZip,
                                lCountryCode,
                                lEmail,
                                lUserId,
                            }.Select(d => d.Trim()).ToArray());
                            // Incremented only after the row is added, so it matches the rows
                            // handed to the datasource.
                            mPartnersFound++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log error and continue on to next
                        FireLogEvent(TDatasourceLogLevelEnum.llError, $"Skipping partner {lItem?.id}: {ex.Message}");
                    }
                }

                // Paging decision: 12000 partners give pages of 5000, 5000 and 2000; the
                // 2000-record page is short, so it sets done and no fourth request is made.
                if (lResponse.result.Count < cPageSize)
                {
                    // No partners left to retrieve, signal done
                    mPartnersDone = true;
                }
                else
                {
                    // There might be more partners we need to continue to retrieve
                    mPartnersOffset += cPageSize;
                }
            }
        }

        /// <summary>
        /// Lead counterpart of AddDatasourceRowsPartners with its own offset, count, done flag and
        /// mobile flag; rows use model crm.lead in the link, email_normalized for Email and an
        /// empty Country.
        /// </summary>
        protected void AddDatasourceRowsLeads(List<string[]> aList, bool aHasRetried = false)
        {
            string lPayload = CreateGetLeadsBody();

            HttpPost(
                $"{mBaseDomain}/jsonrpc",
                lPayload,
                "application/json",
                Encoding.UTF8,
                null,
                "application/json",
                null,
                30,
                out string lResponseBody);

            GetOdooLeadsResponse lResponse = JsonConvert.DeserializeObject<GetOdooLeadsResponse>(lResponseBody);

            if (!string.IsNullOrWhiteSpace(lResponse?.error?.data?.message))
            {
                // The mobile field may not be available for some instances
                if (lResponse.error.data.message.Contains("mobile") && mEnableOdooLeadMobileSearch && !aHasRetried)
                {
                    // Clearing the lead flag leaves partner mobile searching untouched; the two
                    // are disabled independently.
                    mEnableOdooLeadMobileSearch = false;
                    AddDatasourceRowsLeads(aList, true);
                    return;
                }

                // Propagates to the lead catch in AddDatasourceRows.
                throw new Exception(lResponse.error.data.message);
            }

            // Empty page: either there are no leads at all or the previous page was exactly
            // cPageSize long.
            if (lResponse?.result == null || lResponse.result.Count == 0)
            {
                // No leads left to retrieve, signal done
                mLeadsDone = true;
            }
            else
            {
                // Iterate over result and add to datasource rows
                foreach (var lItem in lResponse.result)
                {
                    try
                    {
                        if (lItem?.id != null)
                        {
                            // Odoo returns false for some of the possible null values (phone, mobile, function, email, user_id)
                            string lPhone = ValidateOdooResponseField(lItem.phone);
                            string lMobile = mEnableOdooLeadMobileSearch ? ValidateOdooResponseField(lItem.mobile) : string.Empty;

                            // We don't want leads that have no phone number
                            if (string.IsNullOrWhiteSpace(lPhone) &&
                                string.IsNullOrWhiteSpace(lMobile))
                            {
                                continue;
                            }

                            string lIdentifier = $"{lItem.id}";
                            string lDisplayName = ValidateOdooResponseField(lItem.display_name);
                            // Same link format as partners but with model crm.lead, so the id is
                            // resolved against leads.
                            string lPopUpUri = $"{mBaseDomain}/web#id={lIdentifier}&model=crm.lead";
                            string lFunction = ValidateOdooResponseField(lItem.function);
                            string lCity = ValidateOdooResponseField(lItem.city);
                            string lStreet = $"{ValidateOdooResponseField(lItem.street)} {ValidateOdooResponseField(lItem.street2)}".Trim();
                            string lZip = ValidateOdooResponseField(lItem.zip);
                            string lCountryCode = string.Empty;                                       // This value is not returned in Lead leaving it empty
                            // Leads are read with email_normalized rather than email;
                            // CreateGetLeadsBody requests only that field.
                            string lEmail = ValidateOdooResponseField(lItem.email_normalized);
                            string lUserId = ValidateOdooResponseUserIdField(lItem.user_id);

                            // Add row
                            aList.Add(new List<string>()
                            {
                                lIdentifier,
                                lDisplayName,
                                lPhone,
                                lMobile,
                                lPopUpUri,
                                lFunction,
                                lCity,
                                lStreet,
                                lZip,
                                lCountryCode,
                                lEmail,
                                lUserId,
                            }.Select(d => d.Trim()).ToArray());
                            mLeadsFound++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log error and continue on to next
                        FireLogEvent(TDatasourceLogLevelEnum.llError, $"Skipping lead {lItem?.id}: {ex.Message}");
                    }
                }

                // Same short-page rule as partners: a full 5000-record page moves mLeadsOffset on
                // by 5000 for the next call.
                if (lResponse.result.Count < cPageSize)
                {
                    // No leads left to retrieve, signal done
                    mLeadsDone = true;
                }
                else
                {
                    // There might be more leads we need to continue to retrieve
                    mLeadsOffset += cPageSize;
                }
            }
        }

        /// <summary>
        /// Declares the twelve output columns; their order is the index order of each row array
        /// built by the two row methods, so adding or moving a field needs the same change in both
        /// row lists.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.ftString,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.ftCallerName,
                Disabled = false,
            });

            // Phone and Mobile both use ftPhoneNumber; rows are built only when at least one of
            // them is non-blank.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.ftPhoneNumber,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Mobile",
                FieldLabel = "Mobile",
                FieldType = TDatasourceFieldTypeEnum.ftPhoneNumber,
                Disabled = false,
            });

            // Receives the /web#id=...&model=... link built per record.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.ftPopupURL,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "JobTitle",
                FieldLabel = "JobTitle",
                FieldType = TDatasourceFieldTypeEnum.ftString,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "City",
                FieldLabel = "City",
                FieldType = TDatasourceFieldTypeEnum.ftCity,
                Disabled = false,
            });

            // Holds street and street2 joined by a space.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Address",
                FieldLabel = "Address",
                FieldType = TDatasourceFieldTypeEnum.ftStreet,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PostalCode",
                FieldLabel = "PostalCode",
                FieldType = TDatasourceFieldTypeEnum.ftString,
                Disabled = false,
            });

            // Empty for every lead row, since leads do not request a country.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Country",
                FieldLabel = "Country",
                FieldType = TDatasourceFieldTypeEnum.ftCountry,
                Disabled = false,
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.ftEmail,
                Disabled = false,
            });

            // Filled with the salesperson name from user_id, not its numeric id.
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "SalesPerson",
                FieldLabel = "SalesPerson",
                FieldType = TDatasourceFieldTypeEnum.ftString,
                Disabled = false,
            });
        }

        /// <summary>
        /// Order matters: settings are validated before the URL is built from them, and the login
        /// that sets mUserId needs the base URL; every later query depends on that uid.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Deserialize Settings passed by the frontend and validate that we have everything we need
            mSettings = JsonConvert.DeserializeObject<OdooSettings>(aJsonDatasourceSettings);
            // Runs before BuildInstanceUrl, which calls Trim on url and would fail on a null
            // value.
            ValidateSettings();

            // Create Odoo Base URL from the substring passed in the Profile Settings dialog
            BuildInstanceUrl();

            // Attempt to Login
            OdooLogin();
        }

        private void BuildInstanceUrl()
        {
            // Trailing slashes are removed so appending /jsonrpc or /web never yields a double
            // slash.
            mBaseDomain = mSettings.url.Trim().TrimEnd('/');

            if (!mBaseDomain.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !mBaseDomain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                mBaseDomain = "https://" + mBaseDomain;
            }
        }

        /// <summary>
        /// Deserializing a JSON null yields a null object, hence the first check; each setting is
        /// then required to be non-blank.
        /// </summary>
        private void ValidateSettings()
        {
            if (mSettings == null) throw new ArgumentException("Invalid Odoo Datasource settings");
            if (string.IsNullOrWhiteSpace(mSettings.url)) throw new ArgumentException("Missing setting: URL");
            if (string.IsNullOrWhiteSpace(mSettings.database)) throw new ArgumentException("Missing setting: Database");
            if (string.IsNullOrWhiteSpace(mSettings.user)) throw new ArgumentException("Missing setting: User");
            if (string.IsNullOrWhiteSpace(mSettings.password)) throw new ArgumentException("Missing setting: Password");
        }

        /// <summary>
        /// Posts database, user and password to the common service's login and stores the returned
        /// uid in mUserId; an error reply, a false result, or a result that is not a positive
        /// integer is reported through LogErrorAndThrow.
        /// </summary>
        protected void OdooLogin()
        {
            string lPayload = CreateOdooLoginBody();

            HttpPost(
                    $"{mBaseDomain}/jsonrpc",
                    lPayload,
                    "application/json",
                    Encoding.UTF8,
                    null,
                    "application/json",
                    null,                   // Headers
                    30,                     // timeout
                    out string lResponseBody);

            GetOdooLoginResponse lResponse = JsonConvert.DeserializeObject<GetOdooLoginResponse>(lResponseBody);

            // An error object in the reply is reported together with the database name.
            if (!string.IsNullOrWhiteSpace(lResponse?.error?.data?.message))
            {
                LogErrorAndThrow($"Received an error while logging in to Odoo for Database: {mSettings.database}, Error message: {lResponse.error.data.message}");
            }

            // Odoo will return false for incorrect domain, database, and login credentials
            if (lResponse?.result is bool b && b == false)
            {
                LogErrorAndThrow("Login failed. Odoo returned false (wrong domain, database, or credentials).");
            }

            // Odoo will return uid > 0 for successful login
            if (lResponse?.result is long u && u > 0)
            {
                // Newtonsoft reads a JSON integer into an object property as long, hence the long
                // pattern and the cast to int.
                mUserId = (int)u;
            }
            else LogErrorAndThrow($"Unable to get a valid login ID from Odoo.");
        }

        /// <summary>
        /// Trigger when the user clicks the "Profile Settings" button
        /// </summary>
        /// <param name="aInfo"></param>
        /// <returns></returns>
        protected override object DatasourceGetInfo(string aInfo)
        {
            FireLogEvent(TDatasourceLogLevelEnum.llVerbose, $"DatasourceGetInfo (Info={aInfo})");

            // We need to accept the URL in ActiveSettings dict below, so pass the datasource url entered in the modal as the active settings url.
            if (aInfo == "ActiveSettings")
            {
                // Returns the normalized mBaseDomain as HostUrl, not the raw url setting, together
                // with the uid obtained at login.
                return new Dictionary<string, object>()
                {
                    { "HostUrl", mBaseDomain },
                    { "DatabaseName", mSettings.database },
                    { "Password", mSettings.password },
                    { "UserId", mUserId },
                };
            }

            // Return null, Just use the Datasource instance if it is available
            return null;
        }

        /// <summary>
        /// Builds a search_read request for res.partner at mPartnersOffset with limit cPageSize;
        /// mobile is requested only when the probe found it.
        /// </summary>
        protected string CreateGetPartnersBody()
        {
            List<string> lFields = new List<string>()
            {
                "id",
                "display_name",
                "type",
                "street",
                "street2",
                "zip",
                "city",
                "phone",
                "country_code",
                "function",
                "email",
                "user_id"
            };

            if (mEnableOdooPartnerMobileSearch)
            {
                lFields.Add("mobile");
            }

            // Serialized as the keyword-arguments object: {"fields": [...], "limit": 5000,
            // "offset": mPartnersOffset}.
            GetOdooEntitiesPayloadParamsFields lParamsFields = new GetOdooEntitiesPayloadParamsFields()
            {
                fields = lFields,
                limit = cPageSize,
                offset = mPartnersOffset,
            };

            // Argument order follows execute_kw: database, uid, password, model, method,
            // positional args, keyword args. The domain [["active","in",[true,false]]] matches
            // both active and archived partners.
            GetOdooEntitesPayloadParams lParams = new GetOdooEntitesPayloadParams()
            {
                service = "object",
                method = "execute_kw",
                args = new List<object>()
                {
                    mSettings.database,
                    mUserId,
                    mSettings.password,
                    "res.partner",
                    "search_read",
                    new List<object>
                    {
                        new List<object>{ new List<object>() { "active", "in", new List<bool> { true, false } }}
                    },
                    lParamsFields
                }
            };

            GetOdooEntitesPayload lPayload = new GetOdooEntitesPayload()
            {
                jsonrpc = "2.0",
                method = "call",
                odooParams = lParams
            };

            // The odooParams property is written under "params" by its JsonProperty attribute.
            return JsonConvert.SerializeObject(lPayload);
        }

        /// <summary>
        /// Maps null, blank and any-case "false" to empty and returns other text unchanged, e.g.
        /// "False" becomes empty while " 555 12 " comes back untrimmed, since the row builders
        /// trim.
        /// </summary>
        protected string ValidateOdooResponseField(string aValue)
        {
            if (string.IsNullOrWhiteSpace(aValue)) return string.Empty;
            else if (aValue.Equals("false", StringComparison.OrdinalIgnoreCase)) return string.Empty;

            return aValue;
        }

        /// <summary>
        /// Extracts the display name from a many2one pair, e.g. [7, "Sales Rep"] gives "Sales Rep";
        /// false, null, or a JArray with fewer than two items give empty. Newtonsoft yields a
        /// JArray for a JSON array and a bool for false in an object property.
        /// </summary>
        protected string ValidateOdooResponseUserIdField(object aUserId)
        {
            if (aUserId is null || aUserId is bool) return string.Empty;
            else if (aUserId is JArray j && j.Count > 1) return j[1]?.ToString() ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Same request shape as the partner query but for crm.lead; the field list differs
        /// (email_normalized, no type or country_code) and mLeadsOffset drives paging.
        /// </summary>
        protected string CreateGetLeadsBody()
        {
            List<string> lFields = new List<string>()
            {
                "id",
                "display_name",
                "email_normalized",
                "function",
                "phone",
                "street",
                "street2",
                "zip",
                "city",
                "user_id",
            };

            if (mEnableOdooLeadMobileSearch)
            {
                lFields.Add("mobile");
            }

            GetOdooEntitiesPayloadParamsFields lParamsFields = new GetOdooEntitiesPayloadParamsFields()
            {
                fields = lFields,
                limit = cPageSize,
                offset = mLeadsOffset,
            };

            // The positional list holds one empty list, so the lead domain has no filter
            // conditions.
            GetOdooEntitesPayloadParams lParams = new GetOdooEntitesPayloadParams()
            {
                service = "object",
                method = "execute_kw",
                args = new List<object>()
                {
                    mSettings.database,
                    mUserId,
                    mSettings.password,
                    "crm.lead",
                    "search_read",
                    new List<object>
                    {
                        new List<object>{}
                    },
                    lParamsFields
                }
            };

            GetOdooEntitesPayload lPayload = new GetOdooEntitesPayload()
            {
                jsonrpc = "2.0",
                method = "call",
                odooParams = lParams
            };

            return JsonConvert.SerializeObject(lPayload);
        }

        /// <summary>
        /// Builds the common-service login call; args is a plain string list, so the order must
        /// stay database, user, password.
        /// </summary>
        protected string CreateOdooLoginBody()
        {
            OdooLoginPayloadParams lParams = new OdooLoginPayloadParams()
            {
                service = "common",
                method = "login",
                args = new List<string>
                {
                    mSettings.database,
                    mSettings.user,
                    mSettings.password
                }
            };

            OdooLoginPayload lLoginPayload = new OdooLoginPayload()
            {
                jsonrpc = "2.0",
                method = "call",
                odooParams = lParams
            };

            return JsonConvert.SerializeObject(lLoginPayload);
        }

        /// <summary>
        /// Probes both models on every data request, so a mobile flag cleared by an earlier retry
        /// is set again from fresh field metadata. Returns true in every case; probe failures
        /// surface through LogErrorAndThrow instead.
        /// </summary>
        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            mEnableOdooPartnerMobileSearch = MobileFieldExistsForEntity("res.partner");
            mEnableOdooLeadMobileSearch = MobileFieldExistsForEntity("crm.lead");

            return true;
        }

        /// <summary>
        /// Asks Odoo for the model's field definitions and reports whether a mobile key is among
        /// them; any failure, including an error reply, goes through LogErrorAndThrow.
        /// </summary>
        protected bool MobileFieldExistsForEntity(string aEntity)
        {
            try
            {
                string lPayload = CreateGetOdooEntityFieldsBody(aEntity);

                HttpPost(
                    $"{mBaseDomain}/jsonrpc",
                    lPayload,
                    "application/json",
                    Encoding.UTF8,
                    null,
                    "application/json",
                    null,                   // Headers
                    30,                     // timeout
                    out string lResponseBody);

                GetOdooEntityFieldsResponse lResponse = JsonConvert.DeserializeObject<GetOdooEntityFieldsResponse>(lResponseBody);

                if (!string.IsNullOrWhiteSpace(lResponse.error?.data?.message))
                {
                    throw new Exception(lResponse.error.data.message);
                }

                // fields_get returns an object keyed by field name, so only the presence of a
                // mobile key is checked; its definition is not inspected.
                bool lMobileFieldExists = lResponse?.result?.mobile != null;

                FireLogEvent(TDatasourceLogLevelEnum.llVerbose, $"{aEntity} mobile field found: {lMobileFieldExists}");

                return lMobileFieldExists;
            }
            catch (TDatasourceBase.DatasourceHttpException ex)
            {
                LogErrorAndThrow($"Error querying {aEntity} fields: {ex.Message}");
            }
            catch (Exception ex)
            {
                LogErrorAndThrow($"Error querying {aEntity} fields: {ex.Message}. {(ex.InnerException != null ? ex.InnerException.Message : "")}");
            }

            return false;
        }

        /// <summary>
        /// Builds fields_get for aEntity with the same database, uid and password prefix and an
        /// empty positional list, so no field or attribute filter is passed.
        /// </summary>
        protected string CreateGetOdooEntityFieldsBody(string aEntity)
        {
            GetOdooEntityFieldsPayloadParams lParams = new GetOdooEntityFieldsPayloadParams()
            {
                service = "object",
                method = "execute_kw",
                args = new List<object>()
                {
                    mSettings.database,
                    mUserId,
                    mSettings.password,
                    aEntity,
                    "fields_get",
                    new List<object>()
                }
            };

            GetOdooEntityFieldsPayload lPayload = new GetOdooEntityFieldsPayload()
            {
                jsonrpc = "2.0",
                method = "call",
                odooParams = lParams
            };

            return JsonConvert.SerializeObject(lPayload);
        }
    }
}
