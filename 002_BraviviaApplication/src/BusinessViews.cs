/*
 * Shapes document data for output and withholds line-level cost data unless includeCosts is set:
 * Document projects a live Document, and DocumentReceiptForRole filters stored receipt JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bravivia.Core;
namespace Bravivia.Application;
public static class BusinessViews
{
    /// <summary>
    /// When includeCosts is false, each line is cut down to the listed fields, so any other line
    /// members are left out; when true, the whole line object is passed through.
    /// </summary>
    public static object Document(Document d, bool includeCosts=false)=>new{d.Id,d.Number,d.Kind,d.Date,d.Contact,d.Total,d.Paid,d.Returned,d.Outstanding,username=d.Username,userDisplayName=d.UserName,lines=d.Lines.Select(line=> includeCosts ? (object)line : new{line.Id,line.ProductId,line.Name,line.Quantity,line.Net,line.Tax,line.ReturnedQty,line.IsRecipe,line.UnitPrice,line.Unit,line.UnitFactor,line.BatchCode,line.Expiry,line.DisplayQuantity,line.DisplayReturned}).ToArray(),d.Note,d.WarehouseId,d.DeletedAt};
    public static JsonElement DocumentReceiptForRole(JsonElement data,bool includeCosts)
    {
        // Callers allowed to see costs, and JSON that isn't an object, get an unchanged clone.
        if(includeCosts||data.ValueKind!=JsonValueKind.Object)return data.Clone();
        var node=JsonNode.Parse(data.GetRawText())!.AsObject();
        // The "lines" key matches case-insensitively; if it is missing or isn't an array, nothing
        // is stripped.
        var lines=node.FirstOrDefault(p=>p.Key.Equals("lines",StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
        // Matching keys are copied with ToArray before removal because removing them while
        // enumerating the object would fail.
        if(lines!=null)foreach(var line in lines.OfType<JsonObject>())foreach(var key in line.Select(p=>p.Key).Where(key=>key.Equals("cost",StringComparison.OrdinalIgnoreCase)).ToArray())line.Remove(key);
        return JsonSerializer.SerializeToElement(node);
    }
}
