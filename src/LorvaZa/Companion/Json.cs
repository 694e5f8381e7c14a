/*
 * Holds one shared System.Text.Json options instance built from the web defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvaZa.Companion;

internal static class Json
{
	public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
