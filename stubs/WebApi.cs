// Stand-in for the maker's web API, {apiserver}/{product}/: 0.0_querystatus.php hands out a token made
// anew, and getapi.php answers a request with a token it handed out by computing the report named in
// {"reportname": …} from the production records in production.csv (machine;product;date;count).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs
{
    public static class WebApi
    {
        private static readonly HashSet<string> Tokens = new HashSet<string>();
        private static readonly string[][] Records = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "production.csv")).Select(l => l.Split(';')).ToArray();

        public static string Token()
        {
            var token = Guid.NewGuid().ToString("N");
            lock (Tokens) Tokens.Add(token);
            return JsonConvert.SerializeObject(new { jsontoken = token });
        }

        // getprodmachines: the machines with their products; getProductionData: every record;
        // NAME(Daterange(DATE)): the records of that date; NAME(Daterange(;START;END)): those from START to END
        public static int Report(string authorization, string body, out string reply)
        {
            reply = "";
            lock (Tokens) if (!Tokens.Any(t => authorization == "Bearer " + t)) return 401;
            var name = (string)JObject.Parse(body)["reportname"];
            object data;
            if (name == "getprodmachines") data = Records.GroupBy(r => r[0]).Select(g => new { machine = g.Key, products = g.Select(r => r[1]).Distinct() });
            else if (name == "getProductionData") data = Rows(Records);
            else
            {
                var match = Regex.Match(name, @"^\w+\(Daterange\((.*)\)\)$");
                if (!match.Success) return 400;
                var range = match.Groups[1].Value.Split(';');
                var start = range.Length == 3 ? range[1] : range[0];
                var end = range[range.Length - 1];
                data = Rows(Records.Where(r => string.CompareOrdinal(r[2], start) >= 0 && string.CompareOrdinal(r[2], end) <= 0));
            }
            reply = JsonConvert.SerializeObject(data);
            return 200;
        }

        private static object Rows(IEnumerable<string[]> records)
        {
            return records.Select(r => new { machine = r[0], product = r[1], date = r[2], count = int.Parse(r[3]) }).ToList();
        }
    }
}
