/*
 * Implements IProvider by passing room-calendar operations to a REST calendar API, with the base
 * URL, token endpoint and client credentials read from app settings. Each event method gets a
 * fresh bearer token from AuthenticationService, builds its own RestClient for a URL under
 * /users/{room}/, and reads the JSON reply as a dynamic object. CastEvent turns each returned
 * event into the Event model and reads a check-in flag from a string-valued extended property,
 * which CreateEvent and UpdateEvent write with PATCH requests. Methods that use try blocks log the
 * error and return null, false or a default instead of throwing. Ping, GetRooms, GetRoom and
 * executeTest make no remote call.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using System.Configuration;
using Newtonsoft.Json;
using room_custom_provider.lib;

using room_custom_provider.Models.Event;
using room_custom_provider.Models.Ping;
using room_custom_provider.Models.Rooms;
using room_custom_provider.Models.Custom.CiscoProxy.Event;

namespace room_custom_provider.Providers
{
    public class CiscoProxyProvider : IProvider
    {

        /// <summary>
        /// Shared by all instances; every catch block logs the exception message and then its stack
        /// trace.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// AppSettings gives null for a missing key, so these four fields are read when each
        /// instance is built and stay null if the setting is absent.
        /// </summary>
        private string clientId = ConfigurationManager.AppSettings["ClientId"];
        private string clientSecret = ConfigurationManager.AppSettings["ClientSecret"];
        private string apiBaseURL = ConfigurationManager.AppSettings["CalendarProviderEndpoint"];
        private string bearerTokenURL = ConfigurationManager.AppSettings["BearerTokenEndpoint"];

        /// <summary>
        /// Percent-encodes a value before it goes into a URL path, so "a b/c" becomes "a%20b%2Fc"
        /// and stays one segment. A null value stays null, and string.Format then inserts nothing.
        /// </summary>
        private static string PathSegment(string value)
        {
            return value == null ? null : Uri.EscapeDataString(value);
        }
        /// <summary>
        /// Builds the reply locally. Date is the current UTC time in sortable "s" form with a Z
        /// added, such as yyyy-MM-ddTHH:mm:ssZ.
        /// </summary>
        public Models.Ping.Response Ping()
        {
            var res = new Models.Ping.Response()
            {
                Date = DateTime.UtcNow.ToString("s") + "Z",
                Greeting = "Worked",
                Url = "/ping"
            };
            return res;
        }
        /// <summary>
        /// Always returns a new empty list; no rooms are looked up.
        /// </summary>
        public List<Room> GetRooms()
        {
            var rooms = new List<Room>();
            return rooms;
        }
        /// <summary>
        /// Echoes the given id back as a Room with an empty name, without any remote lookup.
        /// </summary>
        public Room GetRoom(string room)
        {
            Room rm = null;
            try
            {
                rm = new Room();
                rm.id = room;
                rm.name = "";
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Checks the argument and the Version setting and logs the first check that fails; the
        /// result is null on every path.
        /// </summary>
        public Models.People.People GetPeople(string people)
        {
            Models.People.People rm = null;
            try
            {
                if (string.IsNullOrWhiteSpace(people))
                {
                    throw new Exception("No people defined.");
                }
                if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Version"]))
                {
                    throw new Exception("Exchange version not specified.");
                }

            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Asks for the calendar view between start and end for the room's user. The query sorts by
        /// start descending, caps the result at 5000 items, selects only the fields CastEvent reads
        /// and expands only the check-in extended property. Cancelled events are left out. A null
        /// return means failure, while an empty list means no events.
        /// </summary>
        public List<Event> GetEvents(string roomid, DateTime start, DateTime end)
        {
            var items = new List<Event>();
            try
            {
                var bearerToken = AuthenticationService.getBearerToken(bearerTokenURL, clientId, clientSecret);
                // ToUniversalTime treats Local and Unspecified kinds as local time. For example,
                // 10:00 Local on a UTC+2 machine is sent as "08:00:00.000Z".
                var utcEnd = end.ToUniversalTime();
                var utcStart = start.ToUniversalTime();
                var client = new RestClient(string.Format("{0}/users/{1}/calendar/calendarView?startDateTime={2}&endDateTime={3}&$select={4}&$expand={5}&&$orderby=start/datetime+desc&&$top=5000",
        apiBaseURL, PathSegment(roomid), utcStart.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), utcEnd.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
        "subject,isAllDay,isCancelled,organizer,start,end,location,sensitivity,responseStatus",
        "singleValueExtendedProperties($filter=id eq 'String {de66ad5f-6c19-4d33-8cd0-3557275a85aa} Name Metadata')"
    ))
                {
                    Timeout = -1,
                };
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                request.AlwaysMultipartFormData = true;
                IRestResponse response = client.Execute(request);
                // Throwing here sends control to the catch, so a failed request yields null rather
                // than an empty list.
                if (!response.IsSuccessful)
                    throw new Exception("Request to calendar API failed: " + response.StatusCode);
                dynamic outObject = JsonConvert.DeserializeObject(response.Content);
                // The events sit in the "value" array of the reply; a reply without it leaves the
                // list empty.
                if (outObject != null && outObject.value != null)
                {
                    foreach (var ev in outObject.value)
                    {
                        // If CastEvent returns null for one event, reading isCancelled throws, and
                        // the whole call then returns null.
                        Event meeting = CastEvent(roomid, ev);
                        if (!meeting.isCancelled){
                            items.Add(meeting);
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Error(ee.Message);
                logger.Error(ee.StackTrace);
                items = null;
            }
            return items;
        }
        /// <summary>
        /// Fetches one event by id with the same select and expand as GetEvents and converts it
        /// with CastEvent. The body is parsed whatever the status code, and a body without the
        /// event fields makes CastEvent return null, so null means the event couldn't be fetched or
        /// read.
        /// </summary>
        public Event GetEvent(string roomid, string itemid)
        {
            Event rm = null;
            try
            {
                var bearerToken = AuthenticationService.getBearerToken(bearerTokenURL, clientId, clientSecret);
                var client = new RestClient(string.Format("{0}/users/{1}/calendar/events/{2}?$select={3}&$expand={4}",
        apiBaseURL, PathSegment(roomid), PathSegment(itemid),
        "subject,isAllDay,isCancelled,organizer,start,end,location,sensitivity,responseStatus",
        "singleValueExtendedProperties($filter=id eq 'String {de66ad5f-6c19-4d33-8cd0-3557275a85aa} Name Metadata')"
    ))
                {
                    Timeout = -1,
                };
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                request.AlwaysMultipartFormData = true;
                IRestResponse response = client.Execute(request);
                dynamic ev = JsonConvert.DeserializeObject(response.Content);
                if (ev!=null){
                    rm = CastEvent(roomid, ev);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Maps one dynamic JSON event to Event. A missing id, subject, start, end, isAllDay,
        /// sensitivity or isCancelled field throws inside the try, which is logged, and null is
        /// returned.
        /// </summary>
        private Event CastEvent(string roomid, dynamic ev)
        {
            Event rm = null;
            try
            {
                Boolean isCheckedIn = false;
                // isCheckedIn stays false unless a property with the metadata id holds text
                // containing "checkin" whose parsed checkin member is true.
                if (ev.singleValueExtendedProperties!=null){
                    foreach (var singleValueExtendedProperty in ev.singleValueExtendedProperties)
                    {
                        if (singleValueExtendedProperty.id.Value == "String {de66ad5f-6c19-4d33-8cd0-3557275a85aa} Name Metadata"){
                            // The IndexOf test skips parsing values that can't hold the flag.
                            // Json.NET accepts the single-quoted form written by CreateEvent and
                            // UpdateEvent, such as {'checkin': true}.
                            if (singleValueExtendedProperty.value.Value.IndexOf("checkin") > -1){
                                dynamic jsonObject = JsonConvert.DeserializeObject(singleValueExtendedProperty.value.Value);
                                if (jsonObject != null && jsonObject.checkin.Value){
                                    isCheckedIn = true;
                                }
                            }
                        }
                    }
                }
                // This relies on Json.NET having parsed dateTime into a DateTime. The format keeps
                // the wall time and adds a literal Z while dropping fractions, so
                // "…T09:30:00.0000000" becomes "…T09:30:00Z". key is empty when changeKey is
                // absent, the sensitivity check ignores case, organizer name and id fall back to
                // "" when any level is missing, and a null or false isCancelled maps to false.
                rm = new Event()
                {
                    id = ev.id.Value,
                    key = (ev.changeKey == null) ? "" : ev.changeKey.Value,
                    title = Convert.ToString(ev.subject.Value),
                    start = ev.start.dateTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    end = ev.end.dateTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    isEditable = true,
                    isAllDay = ev.isAllDay.Value,
                    isCheckedIn = isCheckedIn,
                    isPrivate = ev.sensitivity.Value.ToLower() == "private",
                    room = new RoomInEvent()
                        {
                            id = roomid
                        },
                        organizer = new Models.People.People()
                        {
                            name = (ev.organizer == null || ev.organizer.emailAddress == null || ev.organizer.emailAddress.name == null) ? ""
                                : ev.organizer.emailAddress.name.Value,
                            id = (ev.organizer == null || ev.organizer.emailAddress == null || ev.organizer.emailAddress.address == null) ? ""
                                : ev.organizer.emailAddress.address.Value
                        },
                        metadata = new Models.Metadata.Metadata(),
                        isCancelled = (ev.isCancelled.Value == null || !ev.isCancelled.Value) ? false : true
            };
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Checks the room, title and times, then POSTs a new event whose location name is the room
        /// id. A second PATCH then stores the requested check-in flag on the new event's id. The
        /// Event returned is built from the POST reply, so it does not reflect the PATCH.
        /// </summary>
        public Event CreateEvent(string roomid, EventCreate meeting)
        {
            Event rm = null;
            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                {
                    throw new Exception("No room defined.");
                }

                if (string.IsNullOrWhiteSpace(meeting.title))
                {
                    throw new Exception("No event title defined.");
                }
                if (string.IsNullOrWhiteSpace(meeting.start) ||
                    string.IsNullOrWhiteSpace(meeting.end))
                {
                    throw new Exception("Invalid time specified.");
                }

                location location = new location()
                {
                    displayName = roomid
                };

                // Every "Z" is removed because the zone is sent on its own as "UTC", so
                // "…T10:00:00Z" is sent as "…T10:00:00" in zone UTC.
                time start = new time()
                {
                    dateTime = meeting.start.Replace("Z", ""),
                    timeZone = "UTC"
                };

                time end = new time()
                {
                    dateTime = meeting.end.Replace("Z", ""),
                    timeZone = "UTC"
                };

                var obj = new Models.Custom.CiscoProxy.Event.CreateRequest()
                {
                    subject = meeting.title,
                    location = location,
                    start = start,
                    end = end
                };

                var bearerToken = AuthenticationService.getBearerToken(bearerTokenURL, clientId, clientSecret);
                var client = new RestClient(string.Format("{0}/users/{1}/calendar/events",
                apiBaseURL, PathSegment(roomid)))
                {
                    Timeout = -1
                };
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                request.RequestFormat = DataFormat.Json;
                request.AddJsonBody(obj);
                var response = client.Execute(request);
                dynamic outObject = JsonConvert.DeserializeObject(response.Content);
                if (outObject != null)
                {
                    // Writes the flag as single-quoted JSON text, such as {'checkin': false},
                    // which CastEvent later parses back. The PATCH reply is not checked.
                    var checkinMetadata = new
                    {
                        singleValueExtendedProperties = new[]{
                            new { id = "String {de66ad5f-6c19-4d33-8cd0-3557275a85aa} Name Metadata", value = "{\'checkin\': "+meeting.isCheckedIn.ToString().ToLower()+"}" }
                        }
                    };
                    client = new RestClient(string.Format("{0}/users/{1}/calendar/events/{2}",
                        apiBaseURL, PathSegment(roomid), outObject.id.Value))
                    {
                        Timeout = -1,
                    };
                    request = new RestRequest(Method.PATCH);
                    request.AddHeader("Authorization", "Bearer " + bearerToken);
                    request.RequestFormat = DataFormat.Json;
                    request.AddJsonBody(checkinMetadata);
                    response = client.Execute(request);

                    rm = CastEvent(roomid, outObject);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Loads the current event first, both to confirm it exists and to get its original end. It
        /// may send a check-in PATCH, then PATCHes location plus any new start and end. Unset
        /// fields are left out of the body, so the API keeps their current values. The result is
        /// CastEvent applied to the second PATCH reply.
        /// </summary>
        public Event UpdateEvent(string roomid, string eventid, EventUpdate meeting)
        {
            Event rm = null;
            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                {
                    throw new Exception("No room defined.");
                }

                if (string.IsNullOrWhiteSpace(eventid))
                {
                    throw new Exception("No event id defined.");
                }

                Event originalEvent = GetEvent(roomid, eventid);
                if (originalEvent == null){
                    throw new Exception("Unable to get event to edit");
                }
                
                // CreateRequest is reused as the patch body; subject stays null, so the
                // ignore-null setting below leaves it out.
                var initialObj = new Models.Custom.CiscoProxy.Event.CreateRequest();
                initialObj.location = new location()
                {
                    displayName = roomid
                };
                var bearerToken = AuthenticationService.getBearerToken(bearerTokenURL, clientId, clientSecret);
                var client = new RestClient(string.Format("{0}/users/{1}/calendar/events/{2}",
        apiBaseURL, PathSegment(roomid), PathSegment(eventid)))
                {
                    Timeout = -1,
                };
                var request = new RestRequest(Method.PATCH);
                
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                request.RequestFormat = DataFormat.Json;
                // Only a true flag sends a PATCH, so an existing check-in is never cleared here.
                if (meeting.isCheckedIn == true){
                    var checkinMetadata = new
                    {
                        singleValueExtendedProperties = new[]{
                            new { id = "String {de66ad5f-6c19-4d33-8cd0-3557275a85aa} Name Metadata", value = "{\'checkin\': "+meeting.isCheckedIn.ToString().ToLower()+"}" }
                        }
                    };
                    var checkinRequest = new RestRequest(Method.PATCH);
                    checkinRequest.AddHeader("Authorization", "Bearer " + bearerToken);
                    checkinRequest.RequestFormat = DataFormat.Json;
                    checkinRequest.AddJsonBody(checkinMetadata);
                    // Sent to the same event URL before the time update, and its reply is ignored.
                    client.Execute(checkinRequest);
                }

                if (meeting.end != null)
                {
                    // When the new end is earlier than the original end, one minute is taken off.
                    // For example, "…T10:30:00Z" parsed on a UTC+2 machine gives 12:30 Local,
                    // which becomes 12:29 and then is sent as "…T10:29:00.000Z" after
                    // ToUniversalTime.
                    DateTime end = DateTime.Parse(meeting.end);
                    if (end < DateTime.Parse(originalEvent.end))
                    {
                        end = end.AddMinutes(-1);
                    }
                    initialObj.end = new time()
                    {
                        dateTime = end.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                        timeZone = "UTC"
                    };
                }
                if (meeting.start != null)
                {
                    // Like CreateEvent, the start keeps its wall time with the Z removed and the
                    // zone sent separately as "UTC".
                    initialObj.start = new time()
                    {
                        dateTime = meeting.start.Replace("Z", ""),
                        timeZone = "UTC"
                    };    
                }
                // NullValueHandling.Ignore leaves out start or end when the caller didn't give
                // them.
                var body = JsonConvert.SerializeObject(initialObj, Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                
                // The serialized text is sent as the raw JSON request body.
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);

                
                dynamic outObject = JsonConvert.DeserializeObject(response.Content);
                if (outObject != null)
                {
                    rm = CastEvent(roomid, outObject);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }

        /// <summary>
        /// Checks both ids and sends DELETE. The result is true only when the API reports success,
        /// and false when a check fails or an exception is caught.
        /// </summary>
        public Boolean CancelEvent(string roomid, string eventid)
        {
            Boolean rm = false;
            try
            {
                if (string.IsNullOrWhiteSpace(roomid))
                {
                    throw new Exception("No room defined.");
                }

                if (string.IsNullOrWhiteSpace(eventid))
                {
                    throw new Exception("No event id defined.");
                }




                var bearerToken = AuthenticationService.getBearerToken(bearerTokenURL, clientId, clientSecret);
                var client = new RestClient(string.Format("{0}/users/{1}/events/{2}",
                apiBaseURL, PathSegment(roomid), PathSegment(eventid)))
                {
                    Timeout = -1
                };
                var request = new RestRequest(Method.DELETE);
                request.AddHeader("Authorization", "Bearer " + bearerToken);
                IRestResponse response = client.Execute(request);
                rm = response.IsSuccessful;

            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
            }
            return rm;
        }
        /// <summary>
        /// Returns an empty string whatever room address is passed.
        /// </summary>
        public string executeTest(string testroomemail)
        {
            return "";
        }
    }
}
