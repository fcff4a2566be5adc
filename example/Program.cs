using Calretra.ServerStatus;

using var client = new ServerStatusClient(new Uri(args[0]));
var result = await client.CheckAsync();
Console.WriteLine($"{result.Availability} {result.CheckedAtUtc:O} {result.Detail}");
