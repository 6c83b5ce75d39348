using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Postern.App.Services;

// The account file's shape, spelled once for every (de)serialise. Source-generated so trimming keeps
// both stored types serialisable. Property names follow the web defaults (camelCase): hubName, edgeHeaders, enginePort.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(AccountFile))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class StoreJson : JsonSerializerContext;
