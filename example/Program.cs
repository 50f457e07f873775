using TORBEVIA.Pro.X2.Core;

// Greets the required input "name": the greeting goes to the output "greeting" and a line to
// @messages.log.
return await new X2Program(args, async api =>
{
    var name = api.GetValue<string>("name", true);
    api.Logger.LogInfo($"Greeting {name}.");
    api.AddOutput($"Hello, {name}!", "greeting");
    return 0;
}).RunAsync();
