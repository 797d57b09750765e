/*
 * Implements the IProvider contract against Exchange Web Services (EWS). Each operation builds a
 * SOAP envelope as a string, posts it to the CalendarProviderEndpoint setting through
 * HttpUtilities, and reads the reply with XPath. The public data methods validate their input,
 * catch every exception, log it, and return null, false or an empty list. Settings Version,
 * IsImpersonate, CalendarProviderEndpoint and Username are shared through ConfigurationManager.
 * GetEvents and CreateEvent call GetFolder first to get the room's calendar folder; UpdateEvent
 * and deleteEvent call GetEvent first to get the current change key. executeTest runs a fixed
 * sequence of self-checks that book, update and delete a real event and returns an HTML report.
 */
using room_custom_provider.Models.Event;
using room_custom_provider.Models.Metadata;
using room_custom_provider.Models.People;
using room_custom_provider.Models.Rooms;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using room_custom_provider.lib;
using room_custom_provider.Models;
using NLog;

namespace room_custom_provider.Providers
{
    /// <summary>
    /// providers
    /// </summary>
    public class ExchangeProvider : IProvider
    {
        /// <summary>
        /// Shared by all instances. Every catch block writes the exception message and stack trace
        /// here, so failures reach callers only as null, false or empty results and are visible
        /// only in the log.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();      
        /// <summary>
        /// Ping
        /// </summary>
        /// <returns></returns>
        public Models.Ping.Response Ping()
        {
            // Answers without contacting Exchange. Date is the current UTC time in the sortable
            // "s" pattern with a literal Z appended, giving the shape yyyy-MM-ddTHH:mm:ssZ.
            Models.Ping.Response response = new Models.Ping.Response
            {
                Date = DateTime.UtcNow.ToString("s") + "Z",
                Greeting = "Worked",
                Url = "/ping"
            };

            return response;
        }

        /// <summary>
        /// Get all rooms
        /// </summary>
        /// <returns>List of room</returns>
        public List<Room> GetRooms()
        {
            // roomLists holds the room lists found by the first request. rooms holds the rooms
            // found by one follow-up request per list, and only rooms is returned.
            List<Room> roomLists = new List<Room>();
            List<Room> rooms = new List<Room>();

            // Outer try: a failure before or during the first request ends here with rooms still
            // empty. A failure for a single list is handled by the inner try further down.
            try
            {
                // Version goes into the RequestServerVersion header of every envelope, so it is
                // checked before any request is sent.
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                StringBuilder sb = new StringBuilder("");
                // The envelope declares the m (messages), t (types) and soap prefixes that the
                // element names below depend on.
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                sb.Append("<soap:Body><m:GetRoomLists />");
                sb.Append("</soap:Body></soap:Envelope>");
                // The proxy is fetched once and reused for the first request and for every
                // per-list request in the loop.
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);
                // A null reply skips all parsing, and the method returns an empty list without
                // raising an error.
                if (result != null)
                {

                    // Malformed XML makes XDocument.Parse throw, which lands in the outer catch.
                    XDocument xdoc = XDocument.Parse(result);
                    // The XPath expressions that follow use plain element names with no namespace
                    // prefixes, matching the document as it stands after this call.
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // Each Address under RoomLists is one room list. Its EmailAddress is what the
                    // second request uses to ask for that list's rooms.
                    var es = xdoc.XPathSelectElements("/Envelope/Body/GetRoomListsResponse/RoomLists/Address");
                    if (es != null && es.Any())
                    {
                        foreach (var e in es)
                        {

                            Room roomList = new Room();
                            // The null-conditional read leaves id or name null when the child
                            // element is missing, instead of throwing.
                            roomList.id = e.XPathSelectElement("EmailAddress")?.Value;
                            roomList.name = e.XPathSelectElement("Name")?.Value;
                            roomLists.Add(roomList);
                        }
                    }

                    // Second phase: one GetRooms request per room list. Rooms from all lists go
                    // into one flat list, so a room that belongs to two lists appears twice.
                    if (roomLists.Count() > 0)
                    {
                        foreach (Room roomList in roomLists)
                        {
                            // Per-list try: if one list's request or parse fails, it is logged and
                            // the loop moves on, so the result can hold rooms from only some
                            // lists.
                            try
                            {
                                // A fresh builder is needed each iteration; otherwise each
                                // envelope would be appended to the previous one.
                                sb = new StringBuilder("");
                                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                                // The list id is inserted exactly as it was read from the first
                                // response.
                                sb.AppendFormat("<soap:Body><m:GetRooms><m:RoomList><t:EmailAddress>{0}</t:EmailAddress></m:RoomList></m:GetRooms>", roomList.id);
                                sb.Append("</soap:Body></soap:Envelope>");
                                string subResult = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);
                                if (subResult != null)
                                {
                                    XDocument subXdoc = XDocument.Parse(subResult);
                                    HttpUtilities.RemoveNamespaces(subXdoc);
                                    // Rooms carry their address and name under an Id child, unlike
                                    // the list entries read earlier, which have them directly
                                    // under Address.
                                    var subEs = subXdoc.XPathSelectElements("/Envelope/Body/GetRoomsResponse/Rooms/Room");
                                    if (subEs != null && subEs.Any())
                                    {
                                        foreach (var subE in subEs)
                                        {
                                            Room room = new Room();
                                            room.id = subE.XPathSelectElement("Id/EmailAddress")?.Value;
                                            room.name = subE.XPathSelectElement("Id/Name")?.Value;
                                            rooms.Add(room);
                                        }
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Prefixes the log line with the failing list's address and adds
                                // the inner exception text when there is one.
                                logger.Error(roomList.id + ": " + ex.InnerException?.ToString());
                                logger.Error(ex.Message);
                                logger.Error(ex.StackTrace);
                            }
                        }
                    }

                }

            }
            catch (Exception e)
            {

                // Reached only by failures outside the per-list loop. rooms keeps whatever was
                // added before the failure.
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }


            // Never null: an empty list stands for "no rooms" and for any failure alike.
            return rooms;
        }

        /// <summary>
        /// Get single room
        /// </summary>
        /// <param name="room">room email address</param>
        /// <returns>single room</returns>
        public Room GetRoom(string room)
        {
            // Stays null unless a Resolution element is found, so null covers both "not found" and
            // any error.
            Room response = null;

            try
            {
                // Validation failures are thrown inside the try so they take the same
                // log-and-return-null path as network or parse errors.
                if (string.IsNullOrWhiteSpace(room))
                    throw new Exception("No room defined.");

                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                // ResolveNames looks the text up in the directory. ContactDataShape and
                // ReturnFullContactData ask for the full contact record along with the mailbox.
                sb.Append("<soap:Body><m:ResolveNames ContactDataShape='AllProperties' ReturnFullContactData='true'>");
                // SecurityElement.Escape replaces <, >, &, ' and " with entities, so the caller's
                // text stays character data inside the element.
                sb.AppendFormat("<m:UnresolvedEntry>{0}</m:UnresolvedEntry>", SecurityElement.Escape(room));
                sb.Append("</m:ResolveNames></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // Only the first Resolution is read. If the text matches several directory
                    // entries, the first one returned is the result.
                    var e = xdoc.XPathSelectElement("/Envelope/Body/ResolveNamesResponse/ResponseMessages/ResolveNamesResponseMessage/ResolutionSet/Resolution");
                    if (e != null)
                    {
                        response = new Room();
                        // The room id is taken from the resolved mailbox address, not from the
                        // caller's input, so a display name in will come back as an address.
                        response.id = e.XPathSelectElement("Mailbox/EmailAddress")?.Value;
                        response.name = e.XPathSelectElement("Mailbox/Name")?.Value;
                    }

                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }

        /// <summary>
        /// Get a single user
        /// </summary>
        /// <param name="people">ID of the user</param>
        /// <returns>User</returns>
        public People GetPeople(string people)
        {
            // Null unless a Resolution is found, with the same meaning as in GetRoom.
            People response = null;

            try
            {
                if (string.IsNullOrWhiteSpace(people))
                    throw new Exception("No people defined.");

                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                // Username is read on every call but used only for the "me" alias below.
                string username = ConfigurationManager.AppSettings["Username"];
                // "me" in any letter case stands for the configured service account. For example,
                // "ME" is replaced by the Username setting before the lookup.
                if (people.ToLower() == "me")
                {
                    people = username;
                }

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                sb.Append("<soap:Body><m:ResolveNames ContactDataShape='AllProperties' ReturnFullContactData='true'>");
                sb.AppendFormat("<m:UnresolvedEntry>{0}</m:UnresolvedEntry>", SecurityElement.Escape(people));
                sb.Append("</m:ResolveNames></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // Same lookup and first-match rule as GetRoom, mapped to People instead of
                    // Room.
                    var e = xdoc.XPathSelectElement("/Envelope/Body/ResolveNamesResponse/ResponseMessages/ResolveNamesResponseMessage/ResolutionSet/Resolution");
                    if (e != null)
                    {
                        response = new People();
                        response.id = e.XPathSelectElement("Mailbox/EmailAddress")?.Value;
                        response.name = e.XPathSelectElement("Mailbox/Name")?.Value;
                    }

                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }


        #region Events

        /// <summary>
        /// Get events for room
        /// </summary>
        /// <param name="roomid">Provider ID for the room</param>
        /// <param name="start">Start time</param>
        /// <param name="end">End time</param>
        /// <returns>List of events</returns>
        public List<Event> GetEvents(string roomid, DateTime start, DateTime end)
        {
            // Starts empty and is replaced wholesale by the GetEventByItemIDs result. It stays
            // empty when no items fall in the window or any step fails.
            List<Event> response = new List<Event>();
            // Collects only item ids from FindItem. The event details come from a second, batched
            // GetItem request.
            List<string> itemids = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                // GetFolder either returns a folder or throws ("Folder not found." or "Request to
                // EWS failed."), and either exception lands in this method's catch.
                Models.Folder folder = GetFolder(roomid);
                // Both the folder id and its change key are required by the ParentFolderIds
                // element below.
                if (string.IsNullOrWhiteSpace(folder.id) || string.IsNullOrWhiteSpace(folder.key))
                    throw new Exception("Calendar folder not defined.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                // Impersonation is on only when IsImpersonate equals "true" in any letter case.
                // The ExchangeImpersonation header then names the room's address as the mailbox
                // the request acts as; otherwise only the version header is sent.
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                // FindItem with Shallow traversal lists the items directly in the given folder.
                sb.Append("<soap:Body><m:FindItem Traversal='Shallow'><m:ItemShape><t:BaseShape>AllProperties</t:BaseShape>");
                sb.Append("<t:AdditionalProperties><t:FieldURI FieldURI='item:Subject'/><t:FieldURI FieldURI='calendar:Start'/><t:FieldURI FieldURI='calendar:End'/><t:FieldURI FieldURI='item:Sensitivity'/>");
                // Asks for the isCheckedIn extended property in a fixed property set, the same one
                // CreateEvent and UpdateEvent write.
                sb.Append("<t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' /></t:AdditionalProperties></m:ItemShape>");
                // CalendarView limits results to items in the window and to at most 150 entries.
                // Both bounds are converted to UTC and written with milliseconds and Z. For
                // example, a local 09:30 at UTC+2 becomes 07:30:00.000Z. The folder id and change
                // key come from GetFolder.
                sb.AppendFormat("<m:CalendarView MaxEntriesReturned='150' StartDate='{0}' EndDate='{1}'/><m:ParentFolderIds><t:FolderId Id='{2}' ChangeKey='{3}'/>", start.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), end.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), folder.id, folder.key);
                sb.Append("</m:ParentFolderIds></m:FindItem></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);
                if (result != null)
                {
                    // The batched fetch below runs only when this reply parses and lists at least
                    // one CalendarItem.
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    var es = xdoc.XPathSelectElements("/Envelope/Body/FindItemResponse/ResponseMessages/FindItemResponseMessage/RootFolder/Items/CalendarItem");
                    if (es != null && es.Any())
                    {
                        foreach (var e in es)
                        {

                            // Items without an Id value are skipped, so itemids can be shorter
                            // than the number of CalendarItem elements.
                            string itemid = e.XPathSelectElement("ItemId").Attribute("Id")?.Value;
                            if (!string.IsNullOrEmpty(itemid))
                            {
                                itemids.Add(itemid);
                            }
                        }
                        // One GetItem request for all ids instead of one per item. Cancelled items
                        // are dropped there, so the result can be shorter than itemids.
                        response = GetEventByItemIDs(roomid, itemids.ToArray());

                    }
                    else
                    {
                        // No CalendarItem in the window: logged at debug level only, and the empty
                        // list is returned.
                        logger.Debug("No events.");
                    }
                }
            }
            catch (Exception e)
            {

                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }


        /// <summary>
        /// Get single event
        /// </summary>
        /// <param name="roomid"></param>
        /// <param name="itemid"></param>
        /// <returns>Event</returns>
        public Event GetEvent(string roomid, string itemid)
        {

            // Null when the item is not returned or on any error. UpdateEvent and deleteEvent
            // treat null as "event not found".
            Event response = null;

            try
            {
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                // Same impersonation switch as GetEvents: with it on, the item is read in the room
                // mailbox's context.
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                // Asks for the same properties as the FindItem and batch requests, so events read
                // here and in GetEvents are mapped from the same fields.
                sb.Append("<soap:Body><m:GetItem><m:ItemShape><t:BaseShape>AllProperties</t:BaseShape>");
                sb.Append("<t:AdditionalProperties><t:FieldURI FieldURI='item:Subject'/><t:FieldURI FieldURI='calendar:Start'/><t:FieldURI FieldURI='calendar:End'/><t:FieldURI FieldURI='item:Sensitivity'/>");
                sb.Append("<t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' />");
                sb.Append("</t:AdditionalProperties></m:ItemShape>");
                // Only one id is requested, so only the first CalendarItem in the reply is read.
                sb.AppendFormat("<m:ItemIds><t:ItemId Id='{0}' />", SecurityElement.Escape(itemid));
                sb.Append("</m:ItemIds></m:GetItem></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    var e = xdoc.XPathSelectElement("/Envelope/Body/GetItemResponse/ResponseMessages/GetItemResponseMessage/Items/CalendarItem");
                    if (e != null)
                    {
                        // Defaults to false when the extended property is absent, as for items
                        // created without this property.
                        var isCheckedIn = false;
                        // The predicate picks the ExtendedProperty whose ExtendedFieldURI has
                        // PropertyName isCheckedIn, then takes its Value.
                        var isCheckedInElement = e.XPathSelectElement("ExtendedProperty[ExtendedFieldURI/@PropertyName=\"isCheckedIn\"]/Value");
                        if (isCheckedInElement != null)
                        {
                            // bool.Parse accepts "true" and "false" in any letter case. Any other
                            // text throws, which sends the whole method to the catch and returns
                            // null.
                            isCheckedIn = bool.Parse(isCheckedInElement.Value);
                        }
                        // isEditable is always true. start and end keep the raw text from the
                        // reply, and isPrivate is true only when Sensitivity is exactly "Private".
                        // If IsAllDayEvent is missing, bool.Parse gets null and throws, so the
                        // call returns null.
                        Event subresponse = new Event
                        {
                            id = e.XPathSelectElement("ItemId").Attribute("Id")?.Value,
                            key = e.XPathSelectElement("ItemId").Attribute("ChangeKey")?.Value,
                            title = e.XPathSelectElement("Subject")?.Value,
                            start = e.XPathSelectElement("Start")?.Value,
                            end = e.XPathSelectElement("End")?.Value,
                            isEditable = true,
                            isAllDay = bool.Parse(e.XPathSelectElement("IsAllDayEvent")?.Value),
                            isCheckedIn = isCheckedIn,
                            isPrivate = e.XPathSelectElement("Sensitivity")?.Value == "Private"
                        };

                        // The room id is the caller's roomid, not a value read from the reply.
                        subresponse.room = new RoomInEvent { id = roomid };
                        // Organizer name and id fall back to empty strings when the elements are
                        // missing, so organizer is never null. isSameMeeting relies on this when
                        // it compares organizer.id.
                        subresponse.organizer = new People { name = e.XPathSelectElement("Organizer/Mailbox/Name") == null ? "" : e.XPathSelectElement("Organizer/Mailbox/Name").Value, id = e.XPathSelectElement("Organizer/Mailbox/EmailAddress") == null ? "" : e.XPathSelectElement("Organizer/Mailbox/EmailAddress").Value };
                        // A new, empty Metadata object is attached; nothing from the item is
                        // copied into it.
                        subresponse.metadata = new Metadata();
                        // isCancelled is set to false when IsCancelled is absent or "false";
                        // otherwise the field is not assigned. Here, unlike in GetEventByItemIDs,
                        // the event is returned either way.
                        if (e.XPathSelectElement("IsCancelled") == null || e.XPathSelectElement("IsCancelled").Value == "false")
                        {
                            subresponse.isCancelled = false;

                        }
                        response = subresponse;
                    }

                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }


        /// <summary>
        /// Get event by item ids
        /// </summary>
        /// <param name="roomid"></param>
        /// <param name="itemids"></param>
        /// <returns>Single event</returns>
        private List<Event> GetEventByItemIDs(string roomid, string[] itemids)
        {

            // Events are added as they are read. On a mid-batch failure the catch returns the
            // events added so far, not an empty list.
            List<Event> response = new List<Event>();

            try
            {
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                // Same impersonation switch as the other event calls, using the room address
                // passed in from GetEvents.
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                sb.Append("<soap:Body><m:GetItem><m:ItemShape><t:BaseShape>AllProperties</t:BaseShape>");
                sb.Append("<t:AdditionalProperties><t:FieldURI FieldURI='item:Subject'/><t:FieldURI FieldURI='calendar:Start'/><t:FieldURI FieldURI='calendar:End'/><t:FieldURI FieldURI='item:Sensitivity'/>");
                sb.Append("<t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' />");
                sb.Append("</t:AdditionalProperties></m:ItemShape>");
                // All ids go into one ItemIds element, so one request covers the whole FindItem
                // result. The ids are the values taken from that FindItem reply.
                sb.Append("<m:ItemIds>");
                foreach (string itemid in itemids)
                {
                    sb.AppendFormat("<t:ItemId Id='{0}' />", itemid);
                }
                sb.Append("</m:ItemIds></m:GetItem></soap:Body></soap:Envelope>");

                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // The reply has one GetItemResponseMessage per requested id. Each is handled
                    // on its own, so a message without a CalendarItem is skipped rather than
                    // failing the batch.
                    var es = xdoc.XPathSelectElements("/Envelope/Body/GetItemResponse/ResponseMessages/GetItemResponseMessage");
                    if (es != null && es.Any())
                    {
                        foreach (var el in es)
                        {
                            XElement e = el.XPathSelectElement("Items/CalendarItem");

                            if (e != null)
                            {
                                var isCheckedIn = false;
                                // Same isCheckedIn lookup as GetEvent. The mapping here and there
                                // must stay in step so both paths produce comparable events.
                                var isCheckedInElement = e.XPathSelectElement("ExtendedProperty[ExtendedFieldURI/@PropertyName=\"isCheckedIn\"]/Value");
                                if (isCheckedInElement != null)
                                {
                                    // A non-boolean value throws here and ends the whole batch,
                                    // because the try surrounds the entire method.
                                    isCheckedIn = bool.Parse(isCheckedInElement.Value);
                                }
                                // Same field mapping as GetEvent: isEditable is fixed to true,
                                // start and end keep the reply's text, and a missing IsAllDayEvent
                                // makes bool.Parse throw.
                                Event subresponse = new Event
                                {
                                    id = e.XPathSelectElement("ItemId").Attribute("Id")?.Value,
                                    key = e.XPathSelectElement("ItemId").Attribute("ChangeKey")?.Value,
                                    title = e.XPathSelectElement("Subject")?.Value,
                                    start = e.XPathSelectElement("Start")?.Value,
                                    end = e.XPathSelectElement("End")?.Value,
                                    isEditable = true,
                                    isAllDay = bool.Parse(e.XPathSelectElement("IsAllDayEvent")?.Value),
                                    isCheckedIn = isCheckedIn,
                                    isPrivate = e.XPathSelectElement("Sensitivity")?.Value == "Private"
                                };

                                subresponse.room = new RoomInEvent { id = roomid };
                                // Empty-string fallbacks keep organizer non-null, as in GetEvent.
                                subresponse.organizer = new People { name = e.XPathSelectElement("Organizer/Mailbox/Name") == null ? "" : e.XPathSelectElement("Organizer/Mailbox/Name").Value, id = e.XPathSelectElement("Organizer/Mailbox/EmailAddress") == null ? "" : e.XPathSelectElement("Organizer/Mailbox/EmailAddress").Value };
                                subresponse.metadata = new Metadata();
                                // Only items whose IsCancelled is absent or exactly "false" are
                                // added. Any other value leaves the event out of the list
                                // entirely.
                                if (e.XPathSelectElement("IsCancelled") == null || e.XPathSelectElement("IsCancelled").Value == "false")
                                {
                                    subresponse.isCancelled = false;
                                    response.Add(subresponse);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }


        /// <summary>
        /// Create event
        /// </summary>
        /// <param name="roomid">ID for the room</param>
        /// <param name="meeting">Meeting information</param>
        /// <returns>Single event</returns>
        public Event CreateEvent(string roomid, EventCreate meeting)
        {
            // Null unless the create succeeds and the new item can be read back through GetEvent.
            Event response = null;

            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                    throw new Exception("No room defined.");

                // A null meeting makes this line throw NullReferenceException, which the catch
                // turns into a null result.
                if (string.IsNullOrWhiteSpace(meeting.title))
                    throw new Exception("No event title defined.");

                // start and end are only checked for being non-blank. They are sent as given text,
                // so their format is left for Exchange to accept or reject.
                if (string.IsNullOrWhiteSpace(meeting.start) || string.IsNullOrWhiteSpace(meeting.end))
                    throw new Exception("Invalid time specified.");

                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                // GetFolder returns a folder or throws; its exception reaches this method's catch
                // and the result is null.
                var folder = GetFolder(roomid);
                if (folder == null)
                    throw new Exception("Invalid folder.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                // SendMeetingInvitations='SendToAllAndSaveCopy' sends invitations to the attendees
                // and keeps a copy in Sent Items.
                sb.Append("<soap:Body><m:CreateItem SendMeetingInvitations='SendToAllAndSaveCopy'>");
                // SavedItemFolderId puts the new item in the room's calendar folder found by
                // GetFolder.
                sb.AppendFormat("<m:SavedItemFolderId><t:FolderId Id='{0}' ChangeKey='{1}' /></m:SavedItemFolderId>", folder.id, folder.key);
                sb.Append("<m:Items><t:CalendarItem>");
                sb.AppendFormat("<t:Subject>{0}</t:Subject>", SecurityElement.Escape(meeting.title));
                sb.AppendFormat("<t:Start>{0}</t:Start>", SecurityElement.Escape(meeting.start));
                sb.AppendFormat("<t:End>{0}</t:End>", SecurityElement.Escape(meeting.end));
                // The room is added as a resource attendee, which is how the booking is tied to
                // the room.
                sb.AppendFormat("<t:Resources><t:Attendee><t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox></t:Attendee></t:Resources>", SecurityElement.Escape(roomid));
                sb.Append("<t:ExtendedProperty><t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' />");
                // bool.ToString gives "True" or "False". Lowercasing gives "true" or "false", the
                // same form GetEvent later reads back with bool.Parse.
                sb.AppendFormat("<t:Value>{0}</t:Value>", meeting.isCheckedIn.ToString().ToLower());
                sb.Append("</t:ExtendedProperty>");
                sb.Append("</t:CalendarItem></m:Items></m:CreateItem></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // Only the new item's id is taken from the reply. The full event is then read
                    // with GetEvent so it has the same shape as events from the read methods.
                    var e = xdoc.XPathSelectElement("/Envelope/Body/CreateItemResponse/ResponseMessages/CreateItemResponseMessage/Items/CalendarItem/ItemId");
                    if (e != null)
                    {
                        // If GetEvent returns null, setting isCheckedIn on the next line throws,
                        // and the catch leaves the result null.
                        response = GetEvent(roomid, e.Attribute("Id").Value);
                        // Replaces the value read back with the flag the caller asked for.
                        response.isCheckedIn = meeting.isCheckedIn;
                    }

                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }



        /// <summary>
        /// Update event
        /// </summary>
        /// <param name="roomid">ID for the room</param>
        /// <param name="eventid">ID for the event</param>
        /// <param name="meeting">meeting information</param>
        /// <returns>Single event</returns>
        public Event UpdateEvent(string roomid, string eventid, EventUpdate meeting)
        {
            // Null when validation fails, when metadata is null, or when the update or the
            // read-back does not succeed.
            Event response = null;

            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                    throw new Exception("No room defined.");
                if (string.IsNullOrWhiteSpace(eventid))
                    throw new Exception("No event id defined.");

                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                    throw new Exception("Exchange version not specified.");

                // The update runs only when metadata is non-null. With null metadata no request is
                // sent and null is returned.
                if (meeting.metadata != null)
                {
                    // The current event supplies the ChangeKey for the ItemId element and the
                    // current end time used in the comparison below.
                    var eventToEdit = this.GetEvent(roomid, eventid);

                    if (eventToEdit == null)
                        throw new Exception("Unable to get event to edit");

                    StringBuilder sb = new StringBuilder("");
                    sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                    if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                    {
                        sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                    }
                    else
                    {
                        sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                    }
                    // ConflictResolution='AlwaysOverwrite' applies the changes even if the item
                    // changed on the server since it was read. SendToNone sends no update notices
                    // to attendees.
                    sb.Append("<soap:Body><m:UpdateItem ConflictResolution='AlwaysOverwrite' SendMeetingInvitationsOrCancellations='SendToNone'><m:ItemChanges><t:ItemChange>");
                    // The eventid from the caller is paired with the change key from the fresh
                    // read above.
                    sb.AppendFormat("<t:ItemId Id='{0}' ChangeKey='{1}' />", SecurityElement.Escape(eventid), eventToEdit.key);
                    sb.Append("<t:Updates>");
                    // The check-in flag is written only when it is true, so this method never sets
                    // it back to false.
                    if (meeting.isCheckedIn)
                    {
                        // SetItemField names the extended property by its ExtendedFieldURI, then
                        // gives the new value inside a CalendarItem with the same URI.
                        sb.Append("<t:SetItemField>");
                        sb.Append("<t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' />");
                        sb.Append("<t:CalendarItem><t:ExtendedProperty><t:ExtendedFieldURI PropertySetId='4d56ce2d-2cae-430d-8ccc-a03f12520320' PropertyName='isCheckedIn' PropertyType='Boolean' />");
                        sb.AppendFormat("<t:Value>{0}</t:Value>", meeting.isCheckedIn.ToString().ToLower());
                        sb.Append("</t:ExtendedProperty></t:CalendarItem></t:SetItemField>");
                    }

                    // A shortened meeting ends one minute before the requested time. For example,
                    // if the current end is 10:30 and 10:00 is requested, 09:59 is written; a
                    // request for 11:00 is written as 11:00. Text that cannot be parsed throws,
                    // and the catch returns null.
                    if (meeting.end != null)
                    {
                        DateTime end = DateTime.Parse(meeting.end);
                        if (end < DateTime.Parse(eventToEdit.end))
                        {
                            end = end.AddMinutes(-1);
                        }
                        // The end is always sent as UTC with milliseconds and Z, whatever form the
                        // caller used.
                        string endtime = end.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");

                        sb.Append("<t:SetItemField><t:FieldURI FieldURI='calendar:End' /><t:CalendarItem>");
                        sb.AppendFormat("<t:End>{0}</t:End>", endtime);
                        sb.Append("</t:CalendarItem></t:SetItemField>");
                    }
                    // Unlike end, start is sent as the caller's text, only escaped, with no
                    // parsing or conversion.
                    if (meeting.start != null)
                    {
                        sb.Append("<t:SetItemField><t:FieldURI FieldURI='calendar:Start' /><t:CalendarItem>");
                        sb.AppendFormat("<t:Start>{0}</t:Start>", SecurityElement.Escape(meeting.start));
                        sb.Append("</t:CalendarItem></t:SetItemField>");
                    }
                    // Each non-null field adds its own SetItemField, so fields left null keep
                    // their server values.
                    if (meeting.title != null)
                    {
                        sb.Append("<t:SetItemField><t:FieldURI FieldURI='item:Subject' /><t:CalendarItem>");
                        sb.AppendFormat("<t:Subject>{0}</t:Subject>", SecurityElement.Escape(meeting.title));
                        sb.Append("</t:CalendarItem></t:SetItemField>");
                    }
                    sb.Append("</t:Updates></t:ItemChange></m:ItemChanges></m:UpdateItem></soap:Body></soap:Envelope>");
                    var proxy = HttpUtilities.getConfiguredWebProxy();
                    string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                    if (result != null)
                    {
                        XDocument xdoc = XDocument.Parse(result);
                        HttpUtilities.RemoveNamespaces(xdoc);

                        // Success is judged by an ItemId in the reply; no ResponseClass attribute
                        // is checked.
                        var e = xdoc.XPathSelectElement("/Envelope/Body/UpdateItemResponse/ResponseMessages/UpdateItemResponseMessage/Items/CalendarItem/ItemId");

                        if (e != null)
                        {
                            // The event is read again so the result carries the server's new state
                            // and ChangeKey. If that read returns null, the next line throws and
                            // the result is null.
                            response = GetEvent(roomid, eventid);
                            response.metadata = new Metadata(); // clear metadata to avoid overwrite loop.
                        }

                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }

        /// <summary>
        /// Cancel event
        /// </summary>
        /// <param name="roomid">ID for the room</param>
        /// <param name="eventid">ID for the event</param>
        /// <returns>Bool</returns>
        public bool CancelEvent(string roomid, string eventid)
        {
            // True only when Exchange reports ResponseClass "Success"; false on validation
            // failure, error or any other class.
            bool response = false;

            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                    throw new Exception("No room defined.");
                if (string.IsNullOrWhiteSpace(eventid))
                    throw new Exception("No event id defined.");

                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                // The event is not deleted here. A DeclineItem referring to it is created with
                // Private sensitivity and a fixed text body, and MessageDisposition='SaveOnly'
                // saves that response without sending it.
                sb.Append("<soap:Body><m:CreateItem MessageDisposition='SaveOnly'><m:Items><t:DeclineItem><t:Sensitivity>Private</t:Sensitivity>");
                sb.Append("<t:Body BodyType='Text'>Meeting cancelled on screen</t:Body>");
                // ReferenceItemId ties the decline to the event given by eventid.
                sb.AppendFormat("<t:ReferenceItemId Id='{0}' />", SecurityElement.Escape(eventid));
                sb.Append("</t:DeclineItem></m:Items></m:CreateItem></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // The null-conditional read yields null when the message element is missing,
                    // which counts as failure.
                    var e = xdoc.XPathSelectElement("/Envelope/Body/CreateItemResponse/ResponseMessages/CreateItemResponseMessage")?.Attribute("ResponseClass");

                    // Only "Success" counts; "Warning" or "Error" leave the result false.
                    if (e != null && e.Value == "Success")
                    {
                        response = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }


        /// <summary>
        /// Delete event
        /// </summary>
        /// <param name="roomid">ID for the room</param>
        /// <param name="eventid">ID for the event</param>
        /// <returns>Delete event</returns>
        public bool deleteEvent(string roomid, string eventid)
        {
            // Same success rule as CancelEvent: true only on ResponseClass "Success".
            bool response = false;
            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                    throw new Exception("No room defined.");
                if (string.IsNullOrWhiteSpace(eventid))
                    throw new Exception("No event id defined.");


                // The event is read first to get its current ChangeKey for the delete request. If
                // the read returns null, the method throws before sending anything.
                var eventToDelete = GetEvent(roomid, eventid);
                if (eventToDelete == null)
                    throw new Exception("Unable to find event id to delete");


                StringBuilder sb = new StringBuilder("");
                sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(roomid));
                }
                else
                {
                    sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
                }
                // DeleteType='MoveToDeletedItems' moves the item to Deleted Items rather than
                // removing it outright. SendToAllAndSaveCopy sends cancellations to attendees and
                // keeps a copy.
                sb.Append("<soap:Body><m:DeleteItem DeleteType='MoveToDeletedItems' SendMeetingCancellations='SendToAllAndSaveCopy'><m:ItemIds>");
                // The caller's eventid is paired with the change key from the read above.
                sb.AppendFormat(" <t:ItemId Id='{0}' ChangeKey='{1}' />", SecurityElement.Escape(eventid), eventToDelete.key);
                sb.Append("</m:ItemIds></m:DeleteItem></soap:Body></soap:Envelope>");
                var proxy = HttpUtilities.getConfiguredWebProxy();
                string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);

                if (result != null)
                {
                    XDocument xdoc = XDocument.Parse(result);
                    HttpUtilities.RemoveNamespaces(xdoc);

                    // Missing message element or attribute gives null, which counts as failure.
                    var e = xdoc.XPathSelectElement("/Envelope/Body/DeleteItemResponse/ResponseMessages/DeleteItemResponseMessage")?.Attribute("ResponseClass");

                    if (e != null && e.Value == "Success")
                    {
                        response = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return response;
        }
        #endregion

        #region NOT API Methods

        /// <summary>
        /// Get resource folder
        /// </summary>
        /// <param name="room">Room ID</param>
        private Models.Folder GetFolder(string room)
        {
            // Has no try/catch: every failure is thrown so that callers' catch blocks log it.
            // Callers can therefore treat a returned folder as having both id and key.
            StringBuilder sb = new StringBuilder("");
            sb.Append("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:m='http://schemas.microsoft.com/exchange/services/2006/messages' xmlns:t='http://schemas.microsoft.com/exchange/services/2006/types' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["IsImpersonate"]) && ConfigurationManager.AppSettings["IsImpersonate"].ToLower() == "true")
            {
                // With impersonation on, the folder is fetched in the room mailbox's context, the
                // same switch the event calls use.
                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/> <t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>{1}</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation></soap:Header>", ConfigurationManager.AppSettings["Version"], SecurityElement.Escape(room));
            }
            else
            {
                sb.AppendFormat("<soap:Header><t:RequestServerVersion Version='{0}'/></soap:Header>", ConfigurationManager.AppSettings["Version"]);
            }
            sb.Append("<soap:Body><m:GetFolder><m:FolderShape><t:BaseShape>AllProperties</t:BaseShape></m:FolderShape>");
            // DistinguishedFolderId 'calendar' together with a Mailbox selects that mailbox's
            // default calendar rather than the calling account's own.
            sb.AppendFormat("<m:FolderIds><t:DistinguishedFolderId Id='calendar'><t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></m:FolderIds>", SecurityElement.Escape(room));
            sb.Append("</m:GetFolder></soap:Body></soap:Envelope>");
            var proxy = HttpUtilities.getConfiguredWebProxy();
            string result = HttpUtilities.XMLPostRequest(sb.ToString(), ConfigurationManager.AppSettings["CalendarProviderEndpoint"], proxy);
            if (result != null)
            {
                XDocument xdoc = XDocument.Parse(result);
                HttpUtilities.RemoveNamespaces(xdoc);

                // Only a CalendarFolder is matched; any other folder type in the reply counts as
                // not found.
                var e = xdoc.XPathSelectElement("/Envelope/Body/GetFolderResponse/ResponseMessages/GetFolderResponseMessage/Folders/CalendarFolder/FolderId");
                if (e != null)
                {
                    Models.Folder folder = new Models.Folder();
                    // Both Id and ChangeKey are read as required; a missing attribute throws
                    // NullReferenceException, which goes up to the caller.
                    folder.id = e.Attribute("Id").Value;
                    folder.key = e.Attribute("ChangeKey").Value;
                    return folder;
                }
                else
                {
                    // The reply arrived but held no calendar folder, for example when the mailbox
                    // has none or access is refused.
                    throw new Exception("Folder not found.");
                }
            }
            else
            {
                // A null reply is turned into an exception here, unlike the public methods, which
                // simply return an empty result.
                throw new Exception("Request to EWS failed.");
            }
        }
        #endregion

        /// <summary>
        /// Executing test
        /// </summary>
        /// <param name="testroomemail"></param>
        /// <returns>tested results</returns>
        public string executeTest(string testroomemail)
        {
            // output is an HTML fragment built by appending; passed is raised by each test that
            // succeeds. Both are passed by ref through every step.
            string output = "Starting... <br><br>";
            int passed = 0;

            // Order matters: later steps use the event created and updated earlier. If the quick
            // book fails, newEvent is null and the update, delete and list checks get null ids and
            // count as failures.
            testGetRooms(ref output, ref passed);
            testGetRoom(testroomemail, ref output, ref passed);
            testGetPeople(ref output, ref passed);
            Event newEvent = testQuickBook(testroomemail, ref output, ref passed);
            // With isdelete false, the list check passes only if the new event is found.
            testEventList(testroomemail, newEvent, ref output, ref passed, false);
            // The update result, not newEvent, is checked next, because the update changes title,
            // times and ChangeKey.
            Event updatedEvent = testUpdateEvent(testroomemail, newEvent?.id, ref output, ref passed);
            testEventList(testroomemail, updatedEvent, ref output, ref passed, false);
            testDeleteEvent(testroomemail, updatedEvent?.id, ref output, ref passed);
            // After deletion, isdelete true makes the check pass only when the event is no longer
            // found.
            testEventList(testroomemail, updatedEvent, ref output, ref passed, true);
            // Nine matches the nine test calls above: three lookups, create, update, delete and
            // three list checks.
            int totalTests = 9;
            // For example, 7 passed gives 2 failed.
            int failedTests = totalTests - passed;
            output += String.Format("<br><br><b>Summary: </b> Tests: {0}, Passed: {1}, Failed: {2}", totalTests, passed, failedTests);
            return output;

        }


        #region Test Methods
        /// <summary>
        /// Passes when GetRooms returns at least one room. An empty list fails whether it came from
        /// an error or from a directory with no room lists.
        /// </summary>
        private void testGetRooms(ref string output, ref int passed)
        {
            output += "Trying to get room list: ";
            List<Room> rooms = GetRooms();
            if (rooms.Count > 0)
            {
                output += " <b>success</b>";
                passed++;
            }
            else
            {
                output += " <b>failed</b>. Check logs for details.";
                logger.Info("Get room list failed. Please ensure that outlook service credentials are configured properly.");
            }

        }

        /// <summary>
        /// Passes when the test room resolves through ResolveNames; the resolved id and name go
        /// into the report.
        /// </summary>
        private void testGetRoom(string roomid, ref string output, ref int passed)
        {
            output += "<br><br>";
            output += "Trying to get test room (" + roomid + "): ";
            Room room = GetRoom(roomid);
            if (room != null)
            {
                output += String.Format(" <b>success</b>. ID: {0}, Name: {1}", room.id, room.name);
                passed++;
            }
            else
            {
                output += " <b>failed</b>. Check logs for details.";
                logger.Info("Get test room failed. Ensure that the service credentials are configured properly and the room resource exists");
            }

        }

        private void testGetPeople(ref string output, ref int passed)
        {
            output += "<br><br>";
            output += "Trying to get user: ";
            // "me" is mapped by GetPeople to the Username setting, so this checks that the service
            // account can be resolved.
            People user = GetPeople("me");
            if (user != null)
            {
                output += String.Format(" <b>success</b>. ID: {0}, Name: {1}", user.id, user.name);
                passed++;
            }
            else
            {
                output += " <b>failed</b>. Check logs for details.";
                logger.Info("Get current user (service account) failed. Ensure that the service credentials are configured properly and the account exists");
            }
        }

        /// <summary>
        /// Books a real 30-minute event in the test room and returns it for the following steps, or
        /// null when the booking fails.
        /// </summary>
        private Event testQuickBook(string roomid, ref string output, ref int passed)
        {
            output += "<br><br>";
            output += "Testing quick book event: ";
            EventCreate meeting = new EventCreate();
            meeting.title = "testing quick book";
            meeting.isCheckedIn = true;
            // Start is the current UTC time and end is 30 minutes later, both with milliseconds
            // and Z, the same form CreateEvent passes through as text.
            meeting.start = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
            meeting.end = DateTime.UtcNow.AddMinutes(30).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
            Event response = CreateEvent(roomid, meeting);
            if (response != null)
            {
                output += String.Format(" <b>success</b>. ID: {0}, Title: {1}, Start: {2}, End: {3}, Checked in: {4}", response.id, response.title, response.start, response.end, response.isCheckedIn);
                passed++;
            }
            else
            {
                output += " <b>failed</b>. Check your exchange credentials and permissions related to the target room resource " + roomid;
            }
            return response;

        }

        /// <summary>
        /// Returns the updated event for the next list check and the delete, or null when the
        /// update fails.
        /// </summary>
        private Event testUpdateEvent(string roomid, string eventid, ref string output, ref int passed)
        {
            output += "<br><br>";
            output += "Attempting to update event: ";
            EventUpdate meeting = new EventUpdate();
            meeting.title = "test update event title";
            meeting.isCheckedIn = true;
            // metadata must be non-null; otherwise UpdateEvent sends nothing and returns null.
            meeting.metadata = new Metadata();
            // The window moves to 10 minutes ago through 40 minutes from now. The new end is later
            // than the booked end (about 30 minutes from the earlier call), so UpdateEvent keeps
            // it without taking a minute off.
            meeting.start = DateTime.UtcNow.AddMinutes(-10).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
            meeting.end = DateTime.UtcNow.AddMinutes(40).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
            Event response = UpdateEvent(roomid, eventid, meeting);
            if (response != null)
            {
                output += String.Format(" <b>success</b>. ID: {0}, Title: {1}, Start: {2}, End: {3}, Checked in: {4}", response.id, response.title, response.start, response.end, response.isCheckedIn);
                passed++;
            }
            else
            {
                output += " failed. Check your exchange credentials and permissions related to the target room resource " + roomid;
            }
            return response;

        }

        private void testDeleteEvent(string roomid, string eventid, ref string output, ref int passed)
        {
            output += "<br><br>";
            output += "Attempting to cancel event: ";

            // Calls deleteEvent, not CancelEvent, so a pass here means the item was moved to
            // Deleted Items.
            bool response = deleteEvent(roomid, eventid);
            if (response)
            {
                output += "<b>success</b>: deleted event";
                passed++;
            }
            else
            {
                output += " <b>failed</b>. Check your exchange credentials and permissions related to the target room resource " + roomid;
            }
        }

        /// <summary>
        /// isdelete reverses the scoring: a found event passes when false, and a missing event
        /// passes when true.
        /// </summary>
        private void testEventList(string roomid, Event eventResponse, ref string output, ref int passed, bool isdelete)
        {
            output += "<br><br>";
            output += "Getting events list and validating the newly created/updated/cancelled event above: ";
            bool found = false;
            List<Event> outlookEvents = new List<Event>();
            // Up to three reads, each followed by a 2-second pause when no match is found. A check
            // that never matches waits about 6 seconds in total.
            for (int i = 0; i < 3; i++)
            {
                // The window runs from 60 minutes before to 120 minutes after local now and is
                // converted to UTC inside GetEvents, which covers the test event's times.
                outlookEvents = GetEvents(roomid, DateTime.Now.AddMinutes(-60), DateTime.Now.AddMinutes(120));
                if (hasMeeting(eventResponse, outlookEvents))
                {
                    found = true;
                    break;
                }
                System.Threading.Thread.Sleep(2000);
            }
            if (found)
            {
                output += "<b>success</b>: found a match to the quick book event created/updated earlier from " + outlookEvents.Count.ToString() + " events.";
                // Finding the event after a delete does not count as a pass.
                if (!isdelete)
                {
                    passed++;
                }
            }
            else
            {
                // The same text is written in both modes; the pass is counted only when a deletion
                // was expected.
                output += " <b>not found</b>. Correct behavior in case of delete event test. Total events between 1 hour ago from now and 2 hours later: " + outlookEvents.Count.ToString();
                if (isdelete)
                {
                    passed++;
                }
            }

        }
        /// <summary>
        /// Two events match only if source is non-null and id, start, end, organizer id, all-day,
        /// title, editable and check-in flag are all equal. start and end are compared as strings,
        /// so both events must come from the same server read path. target.organizer must be
        /// non-null, which both read paths ensure.
        /// </summary>
        private bool isSameMeeting(Event source, Event target)
        {
            return source != null && source.id == target.id &&
                source.start == target.start &&
                source.end == target.end &&
                source.organizer.id == target.organizer.id &&
                source.isAllDay == target.isAllDay &&
                source.title == target.title &&
                source.isEditable == target.isEditable &&
                source.isCheckedIn == target.isCheckedIn;
        }

        /// <summary>
        /// A linear scan that returns true at the first match. An empty list, or a null event to
        /// find, gives false.
        /// </summary>
        private bool hasMeeting(Event tofind, List<Event> events)
        {
            foreach (Event evt in events)
            {
                if (isSameMeeting(tofind, evt))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
