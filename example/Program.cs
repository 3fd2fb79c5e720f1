// The start: does the host agent's part and no more. It finds the class marked [DtpPlugin] in the
// plug-in's assembly, creates it with an IAgent, calls its [CollectionMethod] with ItemId.All, or
// with the ItemId given as the first argument, and writes the items to standard output as JSON.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

try
{
    var items = (IEnumerable<CollectionDatatypeItem<SmartCardReaderData>>)Agent.Collect(args.Length > 0 ? new ItemId(args[0]) : ItemId.All);
    var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    Console.WriteLine(JsonSerializer.Serialize(items.Select(item => new { ItemId = item.ItemId.ToString(), item.CollectionTime, item.Data }), options));
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

public class Agent : IAgent
{
    /// <summary>
    /// Creates the plug-in and calls its collection method, as the agent does.
    /// </summary>
    public static object Collect(ItemId itemId)
    {
        Type pluginType = Assembly.Load("SmartCardReaderPlugin").GetTypes().Single(type => type.IsDefined(typeof(DtpPluginAttribute)));
        object plugin = Activator.CreateInstance(pluginType, new Agent());
        MethodInfo collect = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(method => method.IsDefined(typeof(CollectionMethodAttribute)));
        return collect.Invoke(plugin, BindingFlags.DoNotWrapExceptions, null, new object[] { itemId, CancellationToken.None }, null);
    }
}
