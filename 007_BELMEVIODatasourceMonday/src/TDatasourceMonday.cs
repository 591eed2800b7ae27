/*
 * Reads the items of one monday.com board through its GraphQL endpoint at api.monday.com/v2 and
 * turns each item into a row of strings for the CloudCTI datasource base class.
 * InitializeDatasource must run first: it parses and checks the JSON settings and builds the base
 * web address. CreateDatasourceFields then asks for the board's columns and registers an "id"
 * field, one field per column and a closing "PopUpUri" field. AddDatasourceRows pages through the
 * items with a cursor that is kept in fields, so each call carries on where the last one stopped.
 * GetBoards lists all boards page by page and is reached through DatasourceGetInfo with "Boards";
 * every request posts a query object with the token as the Authorization header.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using CloudCTI.Datasource2;

namespace BELMEVIODatasourceMonday
{
    /// <summary>
    /// Filled from the settings JSON in InitializeDatasource, which rejects an empty ApiToken or
    /// Domain; BoardId is checked only in ValidateGetDataRequest.
    /// </summary>
    public class MondaySettings
    {
        public string ApiToken { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// Inserted unquoted into the GraphQL query text, both for columns and for the first items
        /// page.
        /// </summary>
        public string BoardId { get; set; }
    }

    /// <summary>
    /// Body of every request; the lowercase property name serializes to the JSON key "query" that
    /// the GraphQL endpoint reads.
    /// </summary>
    public class MondayApiCommand
    {
        public string query { get; set; }
    }

    /// <summary>
    /// These response classes mirror the nesting of the GraphQL results, and their lowercase
    /// property names match the JSON keys so Json.NET can map them.
    /// </summary>
    public class MondayApiResponseBoards
    {
        public MondayApiResponseBoardsData data { get; set; }
    }

    public class MondayApiResponseBoardsData
    {
        public List<MondayApiResponseBoardsDataBoard> boards { get; set; }
    }

    public class MondayApiResponseBoardsDataBoard
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
    }

    public class MondayApiResponseBoardColumns
    {
        public MondayApiResponseBoardColumnsData data { get; set; }
    }

    public class MondayApiResponseBoardColumnsData
    {
        public List<MondayApiResponseBoardColumnsDataBoard> boards { get; set; }
    }

    public class MondayApiResponseBoardColumnsDataBoard
    {
        public List<MondayApiResponseBoardColumnsDataBoardColumn> columns { get; set; }
    }

    public class MondayApiResponseBoardColumnsDataBoardColumn
    {
        public string id { get; set; } = "";
        public string title { get; set; } = "";
        /// <summary>
        /// Compared in CreateDatasourceFields against "phone", "name" and "email" to pick a field
        /// type; any other value gives a String field.
        /// </summary>
        public string type { get; set; } = null;
    }

    public class MondayApiResponseBoardData
    {
        public MondayApiResponseBoardDataData data { get; set; }
    }

    public class MondayApiResponseBoardDataData
    {
        public List<MondayApiResponseBoardDataDataBoard> boards { get; set; }
    }

    public class MondayApiResponseBoardDataDataBoard
    {
        public MondayApiResponseItemsPage items_page { get; set; }
    }

    /// <summary>
    /// Shape of follow-up pages, where next_items_page sits directly under data rather than inside
    /// a board.
    /// </summary>
    public class MondayApiResponseBoardDataNextPage
    {
        public MondayApiResponseBoardDataNextPageData data { get; set; }
    }

    public class MondayApiResponseBoardDataNextPageData
    {
        public MondayApiResponseItemsPage next_items_page { get; set; }
    }

    public class MondayApiResponseItemsPage
    {
        public List<MondayApiResponseItemsPageItem> items { get; set; }
        /// <summary>
        /// A null or empty cursor marks the last page and sets mContactsDone.
        /// </summary>
        public string cursor { get; set; } = null;
    }

    public class MondayApiResponseItemsPageItem
    {
        public List<MondayApiResponseItemsPageItemColumnValue> column_values { get; set; }
        public string id { get; set; } = "";
        public string name { get; set; } = "";
    }

    public class MondayApiResponseItemsPageItemColumnValue
    {
        public string id { get; set; } = "";
        public string text { get; set; } = "";
    }

    public class TDatasourceMonday : TDatasourceBase
    {
        /// <summary>
        /// Set in InitializeDatasource; the other methods use it without a null check, so they
        /// depend on that call having run.
        /// </summary>
        private MondaySettings mSettings;
        private string mBaseDomain = "";

        //paging variables
        private string mContactsCursor = null;
        /// <summary>
        /// Running total of items read across all calls, reported as progress and handed back
        /// through aIndex.
        /// </summary>
        private int mContactsFound = 0;
        /// <summary>
        /// Set once a page comes back without a cursor; later calls skip the loop and return false.
        /// </summary>
        private bool mContactsDone = false;

        /// <summary>
        /// Requests whole pages of up to 500 items until aList holds aRequestSize rows or no pages
        /// remain, so it can overshoot: with aRequestSize 100 and an empty list, one page of 500
        /// items adds all 500 rows. Returns true while more pages remain.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                while (aList.Count < aRequestSize && !mContactsDone)
                {
                    //query
                    var query = mContactsCursor == null ? "query { boards(ids: " + mSettings.BoardId + ") { items_page(limit: 500) { cursor, items {id,name,column_values { id text } } } } }" : 
                        "query { next_items_page(cursor: \"" + mContactsCursor + "\", limit: 500) { cursor items {id,name,column_values { id text } } } }";

                    var commandObj = new MondayApiCommand()
                    {
                        query = query
                    };

                    //call api
                    HttpPost("https://api.monday.com/v2", JsonConvert.SerializeObject(commandObj), "application/json", Encoding.UTF8, null, "application/json", new Dictionary<string, string>()
                    {
                        {"Authorization", mSettings.ApiToken},
                    }, 30, out string resp, 1, 2);

                    //parse response
                    MondayApiResponseItemsPage page = null;

                    // Only the first request reads the page from inside the board; later requests
                    // read next_items_page, matching the two query texts above.
                    if(mContactsCursor == null)
                    {
                        MondayApiResponseBoardData boardData = null;

                        // Parse errors are swallowed on purpose: page stays null and the check
                        // below reports one common invalid-response error.
                        try
                        {
                            boardData = JsonConvert.DeserializeObject<MondayApiResponseBoardData>(resp);

                            if(boardData?.data?.boards != null && boardData.data.boards.Count > 0)
                            {
                                page = boardData.data.boards[0]?.items_page;
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        MondayApiResponseBoardDataNextPage boardNextPageData = null;

                        try
                        {
                            boardNextPageData = JsonConvert.DeserializeObject<MondayApiResponseBoardDataNextPage>(resp);

                            if (boardNextPageData?.data != null)
                            {
                                page = boardNextPageData.data.next_items_page;
                            }
                        }catch { }
                    }

                    // Also catches a board id that matches no board, because the boards list then
                    // comes back empty and page stays null.
                    if (page?.items == null)
                    {
                        LogErrorAndThrow("Failed to retrieve board data. Server returned invalid response");
                    }

                    foreach (var item in page.items)
                    {
                        //lookup
                        var lookup = new Dictionary<string, string>();

                        lookup["id"] = item.id;
                        lookup["name"] = item.name;

                        // Column ids here are the same identifiers that CreateDatasourceFields
                        // registered, which lets the lookup below match them to fields.
                        foreach (var columnValue in item.column_values)
                        {
                            //note: if the same field has multiple columns, the last column value will be applied in this dict
                            lookup[columnValue.id] = columnValue.text;
                        }

                        //add monday item uri
                        lookup["PopUpUri"] = mBaseDomain + "/boards/" + mSettings.BoardId + "/pulses/" + item.id;

                        //add row 
                        var row = new List<string>();

                        // Rows follow the order of DatasourceFields, and a missing or null value
                        // becomes "", so every row has exactly one entry per field; lookup keys
                        // with no matching field are dropped.
                        foreach (var datasourceField in DatasourceFields)
                        {
                            row.Add(lookup.TryGetValue(datasourceField.Identifier, out string v) ? (v ?? "") : "");
                        }

                        // Values are trimmed, so text that is only whitespace ends up as "".
                        aList.Add(row.Select(d => d.Trim()).ToArray());
                    }

                    mContactsFound += page.items.Count;
                    mContactsCursor = page.cursor;
                    // The cursor returned with this page drives the next request; when it is empty
                    // the while loop stops and the method reports no more data.
                    mContactsDone = string.IsNullOrEmpty(mContactsCursor);

                    FireProgressInfoEvent(TDatasourceStatusEnum.Downloading, mContactsFound, aTotal);
                }
            }
            catch (DatasourceHttpException ex)
            {
                // Unauthorized responses get a hint to check the settings; any other HTTP error
                // passes the server's response body on in the message.
                if (ex.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Authorization failed. Please check your settings");
                }

                LogErrorAndThrow("Error querying board data. Server response: " + ex.ResponseBody);
            }

            // aIndex gets the number of items read over all calls so far, not the number of rows
            // added by this call.
            aIndex = mContactsFound;
            return !mContactsDone;
        }

        /// <summary>
        /// Builds the field list in a fixed order: "id" first, then one field per board column in
        /// the order the API returns them, then "PopUpUri". AddDatasourceRows fills its rows in
        /// this same order.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            try
            {
                var commandObj = new MondayApiCommand()
                {
                    query = "query { boards (ids: " + mSettings.BoardId + ") { columns { id title type } } }"
                };

                HttpPost("https://api.monday.com/v2", JsonConvert.SerializeObject(commandObj), "application/json", Encoding.UTF8, null, "application/json", new Dictionary<string, string>()
                {
                    {"Authorization", mSettings.ApiToken},
                }, 30, out string resp, 1, 2);

                MondayApiResponseBoardColumns boards = null;
    
                try
                {
                    boards = JsonConvert.DeserializeObject<MondayApiResponseBoardColumns>(resp);
                }
                catch 
                { 
                
                }

                // A parse failure, an unknown board or a board without columns all end in this one
                // error.
                if(boards?.data?.boards == null || boards?.data?.boards.Count == 0 || boards?.data?.boards[0]?.columns == null)
                {
                    LogErrorAndThrow("Failed to retrieve board columns. Server returned invalid response");
                }

                //item id field
                AddDatasourceField(new TDatasourceField()
                {
                    Identifier = "id",
                    FieldLabel = "id",
                    FieldType = TDatasourceFieldTypeEnum.String,
                    Disabled = false
                });

                // Maps phone to Mobile, name to Name and email to Email; every other column type,
                // and a null type, stays String.
                foreach (var column in boards?.data?.boards[0].columns)
                {
                    TDatasourceFieldTypeEnum fieldType = TDatasourceFieldTypeEnum.String;

                    if (column.type == "phone")
                    {
                        fieldType = TDatasourceFieldTypeEnum.Mobile;
                    }
                    else if (column.type == "name")
                    {
                        fieldType = TDatasourceFieldTypeEnum.Name;
                    }
                    else if (column.type == "email")
                    {
                        fieldType = TDatasourceFieldTypeEnum.Email;
                    }

                    AddDatasourceField(new TDatasourceField()
                    {
                        Identifier = column.id,
                        FieldLabel = column.title,
                        FieldType = fieldType,
                        Disabled = false
                    });
                }

                // No monday column lies behind this field; AddDatasourceRows fills it with the
                // item's link, base address plus "/boards/{BoardId}/pulses/{item id}".
                AddDatasourceField(new TDatasourceField()
                {
                    Identifier = "PopUpUri",
                    FieldLabel = "PopUpUri",
                    FieldType = TDatasourceFieldTypeEnum.Url,
                    Disabled = false
                });
            }
            catch (DatasourceHttpException ex)
            {
                if (ex.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Authorization failed. Please check your settings");
                }

                LogErrorAndThrow("Failed to retrieve board fields. " + ex.ResponseError);
            }
        }

        /// <summary>
        /// Collects board ids and names by requesting page 1, 2, 3 and so on until a page comes
        /// back empty. A board id seen twice keeps the name from the later page.
        /// </summary>
        protected Dictionary<string, string> GetBoards()
        {
            var res = new Dictionary<string, string>();

            try
            {
                string lastResponse = "";

                for (int i = 1; ; i++)
                {
                    //execute call
                    var query = "query { boards (page: " + i.ToString() + ") { id name } }";
                    var callObj = new MondayApiCommand()
                    {
                        query = query
                    };

                    HttpPost("https://api.monday.com/v2", JsonConvert.SerializeObject(callObj), "application/json", Encoding.UTF8, null, "application/json", new Dictionary<string, string>()
                    {
                        {"Authorization", mSettings.ApiToken},
                    }, 30, out string resp, 1, 2);

                    // A second way out of the loop: if a page returns exactly the same text as the
                    // one before, nothing new can follow, so the loop stops instead of asking
                    // again without end.
                    if(resp == lastResponse)
                    {
                        break;
                    }

                    lastResponse = resp;

                    MondayApiResponseBoards boardsResp = null;
                
                    try
                    {
                        boardsResp = JsonConvert.DeserializeObject<MondayApiResponseBoards>(resp);
                    }
                    catch { }

                    if(boardsResp?.data?.boards == null)
                    {
                        LogErrorAndThrow("Failed to retrieve boards. Server returned invalid response");
                    }
                    else if(boardsResp.data.boards.Count == 0)
                    {
                        //done
                        break;
                    }

                    //process response
                    foreach(var board in boardsResp.data.boards)
                    {
                        // The returned dictionary maps board id to board name.
                        res[board.id] = board.name;
                    }
                }
            }
            catch (DatasourceHttpException ex)
            {
                if(ex.ResponseCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    LogErrorAndThrow("Authorization failed. Please check your settings");
                }

                LogErrorAndThrow("Failed to retrieve boards. " + ex.ResponseError);
            }

            return res;
        }

        /// <summary>
        /// The base class receives the settings first; then the Monday settings are parsed and the
        /// required values checked before any request can use them.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<MondaySettings>(aJsonDatasourceSettings);

            if(mSettings == null)
            {
                throw new ArgumentException("Invalid Monday Datasource settings");
            }

            if (string.IsNullOrEmpty(mSettings.ApiToken))
            {
                throw new ArgumentException("Missing setting ApiToken");
            }

            if (string.IsNullOrEmpty(mSettings.Domain))
            {
                throw new ArgumentException("Missing setting Domain");
            }

            //format url -- add https:// and .monday.com
            mBaseDomain = mSettings.Domain.TrimEnd('/');
            var prefix = mBaseDomain.StartsWith("https://") || mBaseDomain.StartsWith("http://") ? "" : "https://";
            var suffix = mBaseDomain.EndsWith(".monday.com") ? "" : ".monday.com";
            mBaseDomain = prefix + mBaseDomain + suffix;
        }

        protected override object DatasourceGetInfo(string aInfo)
        {
            // "Boards" is the only info key handled; any other key returns null.
            if(aInfo == "Boards")
            {
                return new Dictionary<string, object>()
                {
                    {"Boards", GetBoards() }
                };
            }

            return null;
        }

        protected override bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            // InitializeDatasource does not require BoardId and GetBoards does not use it, so a
            // data request is refused here when no board id is set.
            return !string.IsNullOrEmpty(mSettings.BoardId);
        }
    }
}
