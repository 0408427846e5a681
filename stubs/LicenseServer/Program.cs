// Stand-in for the licence server (none can be had here): HTTP on 127.0.0.1 that refuses every
// request with 403 and prints it. Argument: [port 5031].
using System;
using System.Net;

int port = args.Length > 0 ? int.Parse(args[0]) : 5031;
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/, refusing every request");
while (true)
{
    var context = await http.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} -> 403");
    context.Response.StatusCode = 403;
    context.Response.Close();
}
