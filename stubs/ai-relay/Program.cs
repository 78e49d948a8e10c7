// Starts the AI relay stand-in: dotnet run --project stubs/ai-relay -- <port>
using SelraRel.Stubs.AiRelay;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
using var relay = new RelayStandIn(port);
relay.Start();
Console.WriteLine($"Releul AI (inlocuitor) asculta pe {relay.Address}. SELRAREL_AI_RELAY={relay.Address}");
await Task.Delay(Timeout.Infinite);
