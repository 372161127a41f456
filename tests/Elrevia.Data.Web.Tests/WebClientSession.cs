/*
 * Drives an ASP.NET site from tests the way a browser would. Every request goes through Send,
 * which shares one cookie container, so the session cookie carries over between calls. Send also
 * records the status code and final URL of each response, and Get and the form posts keep the
 * decoded page in Html. Post, Click and PostBack each rebuild the last page's form from Html with
 * the regex parsers Fields and Attrs, apply the caller's changes and post it back. A page must
 * therefore be loaded before any post; with Html still empty, Submit throws because it finds no
 * form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Elrevia.Data.Web.Tests
{
    // A cookie-keeping client that reads and posts the last page's form the way a browser does.
    public class WebClientSession
    {
        readonly Uri baseUri;
        /// <summary>
        /// One container is used for every request, so cookies set by any response are sent on
        /// later ones.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();
        public Uri Url { get; private set; }
        public string Html { get; private set; } = "";
        public int Status { get; private set; }

        public WebClientSession(string baseUrl) { baseUri = new Uri(baseUrl); }

        /// <summary>
        /// Returns null when the server has not yet set this cookie for the base address.
        /// </summary>
        public string SessionId => cookies.GetCookies(baseUri)["ASP.NET_SessionId"]?.Value;

        public string Get(string path) => Html = Encoding.UTF8.GetString(Send(new Uri(baseUri, path), null));

        /// <summary>
        /// Html is left unchanged here, but Send still overwrites Status and Url.
        /// </summary>
        public byte[] GetBytes(string path) => Send(new Uri(baseUri, path), null);

        // Posts the form without a button; changes: name -> value (null removes the field).
        public string Post(IDictionary<string, string> changes = null) => Submit(null, changes);

        public string Click(string buttonName, IDictionary<string, string> changes = null) => Submit(buttonName, changes);

        // Posts the form as the page's javascript __doPostBack(target, argument) does (link buttons, grid commands).
        public string PostBack(string target, string argument = "", IDictionary<string, string> changes = null)
        {
            var all = changes == null ? new Dictionary<string, string>() : new Dictionary<string, string>(changes);
            all["__EVENTTARGET"] = target;
            all["__EVENTARGUMENT"] = argument;
            return Submit(null, all);
        }

        // The value the browser would post for the field with this name or id (null if none/not posted).
        public string Value(string nameOrId)
        {
            // Only posted fields match, so unchecked boxes, disabled fields and file inputs are
            // skipped, and the first posted match wins.
            var f = Fields(Html).FirstOrDefault(x => (x.Name == nameOrId || x.Id == nameOrId) && x.Posted);
            return f == null ? null : f.Value;
        }

        string Submit(string button, IDictionary<string, string> changes)
        {
            // Only the first form is used. Its body is matched lazily up to the first closing tag,
            // or to the end of the page when there is none.
            var form = Regex.Match(Html, @"<form\b([^>]*)>(.*?)(?:</form>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!form.Success) throw new InvalidOperationException("No form on the last page");
            string action;
            // A relative action is resolved against the last response URL. With no action
            // attribute, the form posts back to that same URL.
            var target = Attrs(form.Groups[1].Value).TryGetValue("action", out action) ? new Uri(Url, action) : Url;
            var fields = Fields(form.Groups[2].Value);
            // Buttons are left out here; only the clicked one is added further down.
            var post = fields.Where(f => f.Posted && f.Type != "submit" && f.Type != "image" && f.Type != "button")
                             .Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).ToList();
            if (changes != null)
                foreach (var c in changes)
                {
                    // A replaced field keeps its place. With [a,b,c], changing b to x gives
                    // [a,x,c], while a new key d is appended. Every pair with the key is removed,
                    // so one change collapses the values of a multi-select.
                    int i = post.FindIndex(p => p.Key == c.Key);
                    post.RemoveAll(p => p.Key == c.Key);
                    if (c.Value != null) post.Insert(i < 0 ? post.Count : i, new KeyValuePair<string, string>(c.Key, c.Value));
                }
            if (button != null)
            {
                var b = fields.FirstOrDefault(f => f.Name == button && (f.Type == "submit" || f.Type == "image" || f.Type == "button"))
                        ?? throw new InvalidOperationException("No button " + button + " on the last page");
                // An image button posts click coordinates, name.x=1 and name.y=1, instead of its
                // value.
                if (b.Type == "image") { post.Add(new KeyValuePair<string, string>(button + ".x", "1")); post.Add(new KeyValuePair<string, string>(button + ".y", "1")); }
                else post.Add(new KeyValuePair<string, string>(button, b.Value));
            }
            string body = string.Join("&", post.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
            return Html = Encoding.UTF8.GetString(Send(target, body));
        }

        byte[] Send(Uri uri, string form)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.CookieContainer = cookies;
            // 120000 ms is two minutes, used for both the response wait and stream reads and
            // writes.
            req.Timeout = req.ReadWriteTimeout = 120000;
            if (form != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                var data = Encoding.UTF8.GetBytes(form);
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse r) { resp = r; }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                Status = (int)resp.StatusCode;
                // ResponseUri is the address after any redirects, so later relative form actions
                // resolve against the page actually shown.
                Url = resp.ResponseUri;
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Posted tells whether a browser would include the field in the form body.
        /// </summary>
        public class Field { public string Name, Id, Type, Value; public bool Posted; }

        /// <summary>
        /// Group 1 holds input attributes, groups 2 and 3 hold select attributes and body, and
        /// groups 4 and 5 hold textarea attributes and body.
        /// </summary>
        static readonly Regex FieldRx = new Regex(
            @"<input\b([^>]*)>|<select\b([^>]*)>(.*?)</select>|<textarea\b([^>]*)>(.*?)</textarea>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the attribute name. The value is double-quoted (2), single-quoted (3) or bare
        /// (4), or absent for flags like checked.
        /// </summary>
        static readonly Regex AttrRx = new Regex(
            @"([^\s=/>""']+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?", RegexOptions.Singleline);
        /// <summary>
        /// An option runs until the next option, the closing select tag or the end, so a closing
        /// option tag is not required.
        /// </summary>
        static readonly Regex OptionRx = new Regex(
            @"<option\b([^>]*)>(.*?)(?=<option\b|</select>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        // Form fields in document order, with the value a browser would post.
        public static List<Field> Fields(string html)
        {
            var list = new List<Field>();
            foreach (Match m in FieldRx.Matches(html))
            {
                var a = Attrs(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value);
                var f = new Field { Name = Get(a, "name"), Id = Get(a, "id") };
                bool ok = f.Name != null && !a.ContainsKey("disabled");
                if (m.Groups[1].Success)
                {
                    f.Type = (Get(a, "type") ?? "text").ToLowerInvariant();
                    // A checkbox or radio with no value attribute posts "on".
                    f.Value = Get(a, "value") ?? (f.Type == "checkbox" || f.Type == "radio" ? "on" : "");
                    // File and reset inputs are never posted, and a checkbox or radio is posted
                    // only when it is checked.
                    f.Posted = ok && f.Type != "file" && f.Type != "reset" && (f.Type != "checkbox" && f.Type != "radio" || a.ContainsKey("checked"));
                }
                else if (m.Groups[2].Success)
                {
                    f.Type = "select";
                    var opts = OptionRx.Matches(m.Groups[3].Value).Cast<Match>()
                        .Select(o => new { A = Attrs(o.Groups[1].Value), T = WebUtility.HtmlDecode(Regex.Replace(o.Groups[2].Value, "<[^>]*>", "")).Trim() }).ToList();
                    var sel = opts.Where(o => o.A.ContainsKey("selected")).ToList();
                    // A single select with nothing marked selected posts its first option. A
                    // multiple select in that state posts nothing.
                    if (sel.Count == 0 && !a.ContainsKey("multiple")) sel = opts.Take(1).ToList();
                    if (sel.Count == 0) list.Add(f);   // nothing selected: nothing posted
                    foreach (var o in sel)             // one pair per selected option
                        list.Add(new Field { Name = f.Name, Id = f.Id, Type = "select", Value = Get(o.A, "value") ?? o.T, Posted = ok });
                    continue;
                }
                else
                {
                    f.Type = "textarea";
                    var t = WebUtility.HtmlDecode(m.Groups[5].Value);
                    // One leading newline is dropped, as browsers ignore a newline right after the
                    // opening textarea tag.
                    f.Value = t.StartsWith("\r\n") ? t.Substring(2) : t.StartsWith("\n") ? t.Substring(1) : t;
                    f.Posted = ok;
                }
                list.Add(f);
            }
            return list;
        }

        static string Get(Dictionary<string, string> a, string key) { string v; return a.TryGetValue(key, out v) ? v : null; }

        static Dictionary<string, string> Attrs(string s)
        {
            // Attribute names match regardless of case.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in AttrRx.Matches(s))
            {
                var v = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : "";
                // When an attribute repeats, the first occurrence wins. Valueless attributes map
                // to an empty string, so tests such as disabled use ContainsKey.
                if (!d.ContainsKey(m.Groups[1].Value)) d[m.Groups[1].Value] = WebUtility.HtmlDecode(v);
            }
            return d;
        }
    }
}
