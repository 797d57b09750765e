// Stand-in for the Exchange server and the REST calendar service that room_custom_provider calls, for this
// machine only: it is neither. It listens on the loopback prefix given on its command line, takes its mailboxes
// (service accounts, rooms, room lists) and OAuth clients from mailboxes.json beside it, and keeps each mailbox's
// calendar in memory. It answers the Exchange Web Services SOAP operations that ExchangeProvider sends, for the
// accounts of its data file (Basic); a client-credentials token request ending in /token, for its clients; and,
// with such a token, the calendar REST calls under .../users/{mailbox}/ that CiscoProxyProvider sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalendarStub
{
    public static class Program
    {
        static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

        public class Mailbox { public string address, name, password; public List<string> rooms; }
        public class Client { public string id, secret; }
        public class Data { public List<Mailbox> accounts, rooms, roomLists; public List<Client> clients; }
        class Item
        {
            public string Id = NewId(), ChangeKey = NewId(), Mailbox, Subject, Location, OrganizerName, OrganizerAddress;
            public DateTime Start, End;
            public Dictionary<string, string> Properties = new Dictionary<string, string>();
        }

        static Data data;
        static readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        static readonly HashSet<string> tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailboxes.json"));
            Console.WriteLine("Calendar stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Loads the mailboxes and serves the prefix (such as http://127.0.0.1:8081/) on a background thread.</summary>
        public static void Start(string prefix, string dataFile)
        {
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string text;
            try
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                string[] path = request.Url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
                int users = Array.IndexOf(path, "users");
                string authorization = request.Headers["Authorization"] ?? "";
                string account = Account(authorization);
                if (path.Last() == "token")
                {
                    response.ContentType = "application/json";
                    text = Token(body, response).ToString();
                }
                else if (users >= 0)
                {
                    response.ContentType = "application/json";
                    // Every token this process has issued stays valid until the process stops,
                    // though the token answer states expires_in 3600; a real OAuth server refuses
                    // a token once that time has passed.
                    if (authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7)))
                        text = Rest(request.HttpMethod, path.Skip(users + 1).ToArray(), request.QueryString, body, response)?.ToString() ?? "";
                    else
                        text = Refuse(response, 401, "InvalidAuthenticationToken").ToString();
                }
                else if (account == null)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"Exchange\"");
                    text = "";
                }
                else
                {
                    response.ContentType = "text/xml; charset=utf-8";
                    text = new XDocument(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S),
                        new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                        new XElement(S + "Body", Soap(XDocument.Parse(body).Root.Element(S + "Body").Elements().First(), account)))).ToString();
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                text = e.Message;
            }
            Console.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.PathAndQuery, response.StatusCode);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>The address of the account that a Basic Authorization header signs in, null when none does.</summary>
        static string Account(string authorization)
        {
            if (!authorization.StartsWith("Basic ")) return null;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return data.accounts.FirstOrDefault(a => Same(a.address, pair[0]) && pair.Length == 2 && a.password == pair[1])?.address;
        }

        static XElement Soap(XElement operation, string account)
        {
            switch (operation.Name.LocalName)
            {
                case "GetRoomLists":
                    return new XElement(M + "GetRoomListsResponse", Success(),
                        new XElement(M + "RoomLists", data.roomLists.Select(l => new XElement(T + "Address", MailboxFields(l)))));
                case "GetRooms":
                    var list = Find(data.roomLists, operation.Descendants(T + "EmailAddress").First().Value);
                    return new XElement(M + "GetRoomsResponse", list == null ? Error("ErrorNameResolutionNoResults") : Success(),
                        new XElement(M + "Rooms", list?.rooms.Select(r => new XElement(T + "Room", new XElement(T + "Id", MailboxFields(Find(data.rooms, r)))))));
                case "ResolveNames":
                    string entry = operation.Element(M + "UnresolvedEntry").Value;
                    // Only an exact, case-insensitive match of a whole address or display name
                    // resolves here, whereas Exchange also resolves partial names.
                    var found = Calendars().Where(b => Same(b.address, entry) || Same(b.name, entry)).ToList();
                    return Messages("ResolveNames", Message("ResolveNames", found.Any() ? new XElement(M + "ResolutionSet", new XAttribute("TotalItemsInView", found.Count),
                        found.Select(b => new XElement(T + "Resolution", new XElement(T + "Mailbox", MailboxFields(b))))) : null, "ErrorNameResolutionNoResults"));
                case "GetFolder":
                    var mailbox = Find(Calendars(), (string)operation.Descendants(T + "EmailAddress").FirstOrDefault() ?? account);
                    return Messages("GetFolder", Message("GetFolder", mailbox == null ? null : new XElement(M + "Folders", new XElement(T + "CalendarFolder",
                        new XElement(T + "FolderId", new XAttribute("Id", "calendar:" + mailbox.address), new XAttribute("ChangeKey", "calendar")),
                        new XElement(T + "DisplayName", "Calendar"))), "ErrorNonExistentMailbox"));
                case "FindItem":
                    string folder = Folder(operation.Descendants(T + "FolderId").First());
                    var view = operation.Element(M + "CalendarView");
                    var inView = Calendar(folder, Time((string)view.Attribute("StartDate")), Time((string)view.Attribute("EndDate")))
                        .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue).ToList();
                    // IncludesLastItemInRange is always true here, even when MaxEntriesReturned
                    // cut the list short; Exchange sets it to false in that case.
                    return Messages("FindItem", Message("FindItem", folder == null ? null : new XElement(M + "RootFolder", new XAttribute("TotalItemsInView", inView.Count),
                        new XAttribute("IncludesLastItemInRange", true), new XElement(T + "Items", inView.Select(CalendarItem))), "ErrorFolderNotFound"));
                case "GetItem":
                    return Messages("GetItem", operation.Descendants(T + "ItemId").Select(Lookup).Select(got =>
                        Message("GetItem", got == null ? null : new XElement(M + "Items", CalendarItem(got)), "ErrorItemNotFound")).ToArray());
                case "CreateItem":
                    var decline = operation.Descendants(T + "DeclineItem").FirstOrDefault();
                    if (decline != null)
                        return Messages("CreateItem", Message("CreateItem", items.Remove((string)decline.Element(T + "ReferenceItemId").Attribute("Id")) ? new XElement(M + "Items") : null, "ErrorItemNotFound"));
                    var folderId = operation.Descendants(T + "FolderId").FirstOrDefault();
                    string calendar = folderId == null ? account : Folder(folderId);
                    var organizer = Find(data.accounts, account);
                    var item = new Item { Mailbox = calendar, OrganizerName = organizer.name, OrganizerAddress = organizer.address };
                    Set(item, operation.Descendants(T + "CalendarItem").First());
                    if (calendar != null) items.Add(item.Id, item);
                    return Messages("CreateItem", Message("CreateItem", items.ContainsKey(item.Id) ? new XElement(M + "Items", new XElement(T + "CalendarItem", ItemId(item))) : null, "ErrorFolderNotFound"));
                case "UpdateItem":
                    return Messages("UpdateItem", operation.Descendants(T + "ItemChange").Select(change =>
                    {
                        var changed = Lookup(change.Element(T + "ItemId"));
                        if (changed != null)
                        {
                            foreach (var field in change.Descendants(T + "SetItemField")) Set(changed, field.Element(T + "CalendarItem"));
                            changed.ChangeKey = NewId();
                        }
                        return Message("UpdateItem", changed == null ? null : new XElement(M + "Items", new XElement(T + "CalendarItem", ItemId(changed))), "ErrorItemNotFound");
                    }).ToArray());
                case "DeleteItem":
                    return Messages("DeleteItem", operation.Descendants(T + "ItemId").Select(id =>
                        Message("DeleteItem", items.Remove((string)id.Attribute("Id")) ? "" : null, "ErrorItemNotFound")).ToArray());
                default:
                    // Any other operation ends in a 500 whose body is the exception's message as
                    // plain text, not a SOAP answer as Exchange would give.
                    throw new NotSupportedException(operation.Name.LocalName + " is not played by this stand-in");
            }
        }

        /// <summary>Answers a client-credentials token request: a new bearer token for a client of the data file.</summary>
        static JObject Token(string body, HttpListenerResponse response)
        {
            var form = body.Split('&').Select(field => field.Split(new[] { '=' }, 2))
                .ToDictionary(field => field[0], field => field.Length > 1 ? Uri.UnescapeDataString(field[1].Replace('+', ' ')) : "");
            string Field(string name) => form.TryGetValue(name, out string value) ? value : null;
            if (Field("grant_type") != "client_credentials" || !data.clients.Any(c => c.id == Field("client_id") && c.secret == Field("client_secret")))
            {
                response.StatusCode = 401;
                return new JObject { ["error"] = "invalid_client" };
            }
            string token = NewId();
            tokens.Add(token);
            return new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 };
        }

        /// <summary>Answers a calendar REST call; path starts at the mailbox: {mailbox}/calendar/calendarView, {mailbox}/calendar/events[/{id}], {mailbox}/events/{id}.</summary>
        static JToken Rest(string method, string[] path, System.Collections.Specialized.NameValueCollection query, string body, HttpListenerResponse response)
        {
            var mailbox = Find(Calendars(), path[0]);
            string expand = query["$expand"] ?? "";
            string id = path.Length > 2 && path[path.Length - 2] == "events" ? path.Last() : null;
            items.TryGetValue(id ?? "", out Item item);
            if (mailbox == null || id != null && (item == null || !Same(item.Mailbox, mailbox.address)))
                return Refuse(response, 404, mailbox == null ? "ErrorInvalidUser" : "ErrorItemNotFound");
            if (method == "GET" && path.Last() == "calendarView")
                return new JObject { ["value"] = new JArray(Calendar(mailbox.address, Time(query["startDateTime"]), Time(query["endDateTime"])).Select(i => Json(i, expand))) };
            if (method == "POST" && id == null)
            {
                item = new Item { Mailbox = mailbox.address, OrganizerName = mailbox.name, OrganizerAddress = mailbox.address };
                Patch(item, body);
                items.Add(item.Id, item);
                response.StatusCode = 201;
            }
            else if (method == "PATCH" && item != null)
                Patch(item, body);
            else if (method == "DELETE" && item != null)
            {
                items.Remove(item.Id);
                response.StatusCode = 204;
                return null;
            }
            else if (method != "GET" || item == null)
                return Refuse(response, 405, "ErrorInvalidRequest");
            return Json(item, expand);
        }

        static JObject Refuse(HttpListenerResponse response, int status, string code)
        {
            response.StatusCode = status;
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = code } };
        }

        /// <summary>Sets the fields that a JSON event body holds.</summary>
        static void Patch(Item item, string body)
        {
            var fields = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            item.Subject = (string)fields["subject"] ?? item.Subject;
            item.Location = (string)fields["location"]?["displayName"] ?? item.Location;
            // Only dateTime is read, and it is taken as UTC whatever start.timeZone or
            // end.timeZone names; Graph reads dateTime in the named time zone.
            if (fields["start"] != null) item.Start = Time((string)fields["start"]["dateTime"]);
            if (fields["end"] != null) item.End = Time((string)fields["end"]["dateTime"]);
            foreach (var property in fields["singleValueExtendedProperties"] ?? new JArray())
                item.Properties[(string)property["id"]] = (string)property["value"];
            item.ChangeKey = NewId();
        }

        /// <summary>An event as JSON, with the extended properties that $expand names.</summary>
        static JObject Json(Item item, string expand)
        {
            // isAllDay, isCancelled and sensitivity are fixed here, and times always come out in
            // UTC. Graph reports each event's own values and honours a Prefer outlook.timezone
            // header.
            var json = new JObject
            {
                ["id"] = item.Id, ["changeKey"] = item.ChangeKey, ["subject"] = item.Subject,
                ["isAllDay"] = false, ["isCancelled"] = false, ["sensitivity"] = "normal",
                ["start"] = new JObject { ["dateTime"] = item.Start.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["end"] = new JObject { ["dateTime"] = item.End.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["location"] = new JObject { ["displayName"] = item.Location },
                ["organizer"] = new JObject { ["emailAddress"] = new JObject { ["name"] = item.OrganizerName, ["address"] = item.OrganizerAddress } }
            };
            if (expand.Contains("singleValueExtendedProperties"))
                json["singleValueExtendedProperties"] = new JArray(item.Properties.Where(p => expand.Contains(p.Key)).Select(p => new JObject { ["id"] = p.Key, ["value"] = p.Value }));
            return json;
        }

        /// <summary>A response message: Success with its content, or Error with the code when the content is null.</summary>
        static XElement Message(string operation, object content, string error)
        {
            return new XElement(M + operation + "ResponseMessage", content == null ? Error(error) : Success(), content);
        }

        static XElement Messages(string operation, params XElement[] messages)
        {
            return new XElement(M + operation + "Response", new XElement(M + "ResponseMessages", messages));
        }

        static object[] Success()
        {
            return new object[] { new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError") };
        }

        static object[] Error(string code)
        {
            return new object[] { new XAttribute("ResponseClass", "Error"), new XElement(M + "MessageText", code), new XElement(M + "ResponseCode", code) };
        }

        static object[] MailboxFields(Mailbox mailbox)
        {
            return new object[] { new XElement(T + "Name", mailbox.name), new XElement(T + "EmailAddress", mailbox.address), new XElement(T + "RoutingType", "SMTP") };
        }

        static XElement ItemId(Item item)
        {
            return new XElement(T + "ItemId", new XAttribute("Id", item.Id), new XAttribute("ChangeKey", item.ChangeKey));
        }

        static XElement CalendarItem(Item item)
        {
            // Every stored extended property is sent whether or not it was asked for, and Location
            // is never sent; Exchange returns only the properties that the request's shape names.
            return new XElement(T + "CalendarItem", ItemId(item), new XElement(T + "Subject", item.Subject), new XElement(T + "Sensitivity", "Normal"),
                item.Properties.Select(p => new XElement(T + "ExtendedProperty",
                    new XElement(T + "ExtendedFieldURI", new XAttribute("PropertyName", p.Key)), new XElement(T + "Value", p.Value))),
                new XElement(T + "Start", Format(item.Start)), new XElement(T + "End", Format(item.End)),
                new XElement(T + "IsAllDayEvent", false), new XElement(T + "IsCancelled", false),
                new XElement(T + "Organizer", new XElement(T + "Mailbox", new XElement(T + "Name", item.OrganizerName), new XElement(T + "EmailAddress", item.OrganizerAddress))));
        }

        /// <summary>Sets the fields that a CalendarItem element holds.</summary>
        static void Set(Item item, XElement fields)
        {
            // Only Subject, Start, End and extended properties are kept from a SOAP item; Location
            // and the other fields that Exchange would store are dropped.
            item.Subject = (string)fields.Element(T + "Subject") ?? item.Subject;
            if (fields.Element(T + "Start") != null) item.Start = Time(fields.Element(T + "Start").Value);
            if (fields.Element(T + "End") != null) item.End = Time(fields.Element(T + "End").Value);
            foreach (var property in fields.Elements(T + "ExtendedProperty"))
                item.Properties[(string)property.Element(T + "ExtendedFieldURI").Attribute("PropertyName")] = (string)property.Element(T + "Value");
        }

        static IEnumerable<Mailbox> Calendars()
        {
            return data.accounts.Concat(data.rooms);
        }

        /// <summary>The items of a mailbox's calendar that overlap the window, by start.</summary>
        static IEnumerable<Item> Calendar(string mailbox, DateTime start, DateTime end)
        {
            return items.Values.Where(i => Same(i.Mailbox, mailbox) && i.Start < end && i.End > start).OrderBy(i => i.Start);
        }

        static Mailbox Find(IEnumerable<Mailbox> mailboxes, string address)
        {
            return mailboxes.FirstOrDefault(b => Same(b.address, address));
        }

        /// <summary>The mailbox whose calendar a FolderId names, null when none.</summary>
        static string Folder(XElement folderId)
        {
            string id = (string)folderId.Attribute("Id");
            return id.StartsWith("calendar:") ? Find(Calendars(), id.Substring(9))?.address : null;
        }

        static Item Lookup(XElement itemId)
        {
            items.TryGetValue((string)itemId.Attribute("Id"), out Item item);
            return item;
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        static DateTime Time(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        static string Format(DateTime time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
