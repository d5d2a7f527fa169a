/*
 * Decides whether selected products are archived or deleted outright, applies that removal, stores
 * receipt, theme and exchange-rate preferences, and keeps recipe components. It also turns sale
 * lines into stock demands with costs. The batch preview and the single-item preview apply the
 * same precedence of reasons. RemoveProduct recomputes the single preview inside its transaction
 * before writing. PrepareSaleStock expands recipe lines through the saved components, checks the
 * summed demand per product, and then costs each demand cumulatively. Each mutating public method
 * opens a sync command, checks the role, wraps its writes in Atomic and ends with an audit entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
namespace Bravivia.Core;
public sealed partial class Store : IDisposable
{
    private ProductRemovalBatchInfo PreviewProductsRemovalCore(IReadOnlyList<long> ids)
    {
        // An empty selection returns an empty batch without running any query.
        if (ids.Count == 0) return new ProductRemovalBatchInfo(Array.Empty<ProductRemovalInfo>());
        // Ids are formatted as invariant longs, so the IN list holds only digits, minus signs and
        // commas.
        var idList = string.Join(',', ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        var products = Table("SELECT * FROM products WHERE id IN (" + idList + ")").Rows.Cast<DataRow>()
            .Select(ReadProduct)
            .OrderBy(product => product.Kind == "recipe" ? 0 : 1)
            .ThenBy(product => product.Id)
            .ToArray();
        // A product missing since selection makes this check throw. So do duplicate ids, because
        // IN returns each product once and the row count falls short of ids.Count.
        if (products.Length != ids.Count)
            throw new BusinessException("تغيرت الأصناف المحددة أو حُذف أحدها. حدّث القائمة ثم أعد الاختيار.");
        // UNION merges the three history sources and drops duplicate ids, so one set covers
        // invoices, movements and sale consumptions.
        var withHistory = Table("SELECT product_id FROM document_lines WHERE product_id IN (" + idList + ") UNION SELECT product_id FROM movements WHERE product_id IN (" + idList + ") UNION SELECT product_id FROM sale_consumptions WHERE product_id IN (" + idList + ")")
            .Rows.Cast<DataRow>().Select(row => (long)row[0]).ToHashSet();
        var counted = Table("SELECT DISTINCT l.product_id FROM stock_count_lines c JOIN stock_lots l ON l.id=c.lot_id WHERE l.product_id IN (" + idList + ")")
            .Rows.Cast<DataRow>().Select(row => (long)row[0]).ToHashSet();
        // Maps each selected ingredient to the recipes using it. A product used in no recipe
        // yields an empty sequence, not an error.
        var usedInRecipes = Table("SELECT product_id,ingredient_id FROM recipe_components WHERE ingredient_id IN (" + idList + ")")
            .Rows.Cast<DataRow>().ToLookup(row => (long)row["ingredient_id"], row => (long)row["product_id"]);
        var held = new HashSet<long>();
        foreach (DataRow row in Table("SELECT payload FROM held_sales").Rows)
            foreach (var line in JsonSerializer.Deserialize<List<CartLine>>((string)row["payload"]) ?? new List<CartLine>())
                held.Add(line.ProductId);
        var deletedRecipes = new HashSet<long>();
        var result = new List<ProductRemovalInfo>(products.Length);
        foreach (var product in products)
        {
            var info = RemovalInfo(product, withHistory.Contains(product.Id), counted.Contains(product.Id),
                usedInRecipes[product.Id].Any(recipe => !deletedRecipes.Contains(recipe)), held.Contains(product.Id));
            result.Add(info);
            // Only recipes that will really be deleted are recorded; archived recipes keep their
            // rows and still count as users of their ingredients.
            if (!info.Archive && product.Kind == "recipe") deletedRecipes.Add(product.Id);
        }
        return new ProductRemovalBatchInfo(result.AsReadOnly());
    }

    /// <summary>
    /// Reasons are checked in a fixed order and the first match wins: history or nonzero stock or
    /// value, then an approved count, then use as an ingredient, then a held sale. Only when none
    /// apply is Archive false, meaning permanent deletion.
    /// </summary>
    private static ProductRemovalInfo RemovalInfo(Product product, bool history, bool counted, bool ingredient, bool held)
    {
        var id = product.Id;
        if (history || product.Stock != 0 || product.Value != 0)
            return new ProductRemovalInfo(id, product.Name, true, "للصنف فواتير أو حركات مخزون. ستُحفظ السجلات والأرصدة وتُوقف إتاحته للبيع والشراء.");
        if (counted)
            return new ProductRemovalInfo(id, product.Name, true, "الصنف مرتبط بجرد معتمد. ستُحفظ السجلات ويُؤرشف الصنف.");
        if (ingredient)
            return new ProductRemovalInfo(id, product.Name, true, "الصنف مكوّن في وصفة أخرى. ستُحفظ الوصفة ويُؤرشف المكوّن؛ يلزم تعديل الوصفة أو إعادة تنشيطه قبل بيعها.");
        if (held)
            return new ProductRemovalInfo(id, product.Name, true, "الصنف مرتبط بطلب معلّق. ستُحفظ بيانات الطلب وتُوقف إتاحة الصنف حتى إعادة تنشيطه.");
        return new ProductRemovalInfo(id, product.Name, false, "لا توجد حركات أو ارتباطات لهذا الصنف. سيُحذف نهائيًا؛ ويمكن إعادة استخدام باركوده.");
    }

    /// <summary>
    /// Single-product form of the same decision, using per-product COUNT queries. Unlike the batch
    /// form, every recipe that references the product counts here. The held-sale scan stops at the
    /// first cart that contains the product.
    /// </summary>
    public ProductRemovalInfo PreviewProductRemoval(long id)
    {
        Need("admin", "accountant");
        var product = ProductById(id);
        if (ScalarLong("SELECT (SELECT COUNT(*) FROM document_lines WHERE product_id=$id)+(SELECT COUNT(*) FROM movements WHERE product_id=$id)+(SELECT COUNT(*) FROM sale_consumptions WHERE product_id=$id)", ("id", id)) > 0
            || product.Stock != 0 || product.Value != 0)
            return new ProductRemovalInfo(id, product.Name, true, "للصنف فواتير أو حركات مخزون. ستُحفظ السجلات والأرصدة وتُوقف إتاحته للبيع والشراء.");
        if (ScalarLong("SELECT COUNT(*) FROM stock_count_lines c JOIN stock_lots l ON l.id=c.lot_id WHERE l.product_id=$id", ("id", id)) > 0)
            return new ProductRemovalInfo(id, product.Name, true, "الصنف مرتبط بجرد معتمد. ستُحفظ السجلات ويُؤرشف الصنف.");
        if (ScalarLong("SELECT COUNT(*) FROM recipe_components WHERE ingredient_id=$id", ("id", id)) > 0)
            return new ProductRemovalInfo(id, product.Name, true, "الصنف مكوّن في وصفة أخرى. ستُحفظ الوصفة ويُؤرشف المكوّن؛ يلزم تعديل الوصفة أو إعادة تنشيطه قبل بيعها.");
        foreach (DataRow row in Table("SELECT payload FROM held_sales").Rows)
        {
            var held = JsonSerializer.Deserialize<List<CartLine>>((string)row["payload"]) ?? new List<CartLine>();
            if (held.Any(line => line.ProductId == id))
                return new ProductRemovalInfo(id, product.Name, true, "الصنف مرتبط بطلب معلّق. ستُحفظ بيانات الطلب وتُوقف إتاحة الصنف حتى إعادة تنشيطه.");
        }
        return new ProductRemovalInfo(id, product.Name, false, "لا توجد حركات أو ارتباطات لهذا الصنف. سيُحذف نهائيًا؛ ويمكن إعادة استخدام باركوده.");
    }

    public ProductRemovalInfo RemoveProduct(long id)
    {
        // The sync command is opened before the role check.
        using var sync = BeginSyncCommand(nameof(RemoveProduct), new { id });
        Need("admin", "accountant");
        return Atomic(() =>
        {
            // The preview runs again inside the transaction, so the archive-or-delete choice
            // reflects the data at write time, not an earlier preview shown to the user.
            var info = PreviewProductRemoval(id);
            if (info.Archive)
                Execute("UPDATE products SET active=0 WHERE id=$id", ("id", id));
            else
            {
                // Deletes the product's own recipe rows, where it is the recipe. Rows naming it as
                // an ingredient cannot exist here, because that case archives instead.
                Execute("DELETE FROM recipe_components WHERE product_id=$id", ("id", id));
                // Rows that reference the product are cleared before the product row itself is
                // deleted.
                Execute("DELETE FROM product_prices WHERE product_id=$id; DELETE FROM product_units WHERE product_id=$id; DELETE FROM product_barcodes WHERE product_id=$id; DELETE FROM stock_lots WHERE product_id=$id", ("id", id));
                Execute("DELETE FROM products WHERE id=$id", ("id", id));
            }
            Audit(info.Archive ? "product_archived" : "product_deleted", id.ToString(CultureInfo.InvariantCulture) + " | " + info.Name);
            return info;
        });
    }

    /// <summary>
    /// Any stored value other than "80mm", including a missing one, reads as A4.
    /// </summary>
    public string ReceiptPaper => Setting("receipt_paper") == "80mm" ? "80mm" : "A4";
    /// <summary>
    /// Only an explicit "0" hides payments, so a missing setting shows them.
    /// </summary>
    public bool ReceiptShowPayments => Setting("receipt_show_payments") != "0";

    public void SaveReceiptPreferences(string paper, bool showPayments)
    {
        using var sync = BeginSyncCommand(nameof(SaveReceiptPreferences), new { paper, showPayments });
        Need("admin");
        // Validation happens before the transaction, so a bad paper value writes nothing and
        // records no audit entry.
        if (paper is not ("A4" or "80mm")) throw new BusinessException("اختر A4 أو إيصال 80 مم.");
        Atomic(() =>
        {
            // Both keys are upserted, so the method works whether or not the settings rows already
            // exist.
            foreach (var pair in new[] { ("receipt_paper", paper), ("receipt_show_payments", showPayments ? "1" : "0") })
                Execute("INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                    ("k", pair.Item1), ("v", pair.Item2));
            Audit("receipt_preferences_saved", paper + ";payments=" + showPayments);
            return 0;
        });
    }

    // Theme choices are user-scoped preference, not shared configuration.
    public void SetTheme(string theme)
    {
        using var sync = BeginSyncCommand(nameof(SetTheme), new { theme });
        // Need with no roles only requires a signed-in user, whose id keys the preference row.
        var user = Need();
        // Only the listed names and DefaultTheme are accepted; any other string is rejected before
        // writing.
        if (theme is not ("teal" or DefaultTheme or "rose" or "cyan" or "wine" or "gold"
            or "purple" or "coffee" or "orange" or "indigo" or "forest" or "graphite" or "multi-bootstrap" or "multi-ocean" or "multi-slate" or "multi-aurora" or "multi-citrus" or "multi-ruby"))
            throw new BusinessException("لون غير صالح.");
        Atomic(() =>
        {
            Execute("INSERT INTO user_preferences(user_id,key,value) VALUES($u,'theme',$v) ON CONFLICT(user_id,key) DO UPDATE SET value=excluded.value",
                ("u", user.Id), ("v", theme));
            Audit("theme_changed", theme);
            return 0;
        });
    }

    /// <summary>
    /// Falls back to DefaultTheme when nobody is signed in or the user has no non-empty stored
    /// theme.
    /// </summary>
    public string Theme => User == null ? DefaultTheme : System.Convert.ToString(Scalar(
        "SELECT value FROM user_preferences WHERE user_id=$u AND key='theme'", ("u", User.Id))) is { Length: > 0 } v
        ? v : DefaultTheme;
    public decimal DollarRate
    {
        get
        {
            // A positive, parseable dollar_rate is returned as is, in lire per dollar.
            if (decimal.TryParse(Setting("dollar_rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var dollarLire) && dollarLire > 0) return dollarLire;
            // Fallback path: exchange_rate must hold an invariant decimal, or Parse throws. A zero
            // stored rate returns 0 and avoids dividing by zero.
            var stored = decimal.Parse(Setting("exchange_rate"), CultureInfo.InvariantCulture);
            if (stored == 0) return 0;
            // Mirrors SetDollarRate. For LBP the stored value is the rate itself; otherwise the
            // reciprocal is stored and inverted back here. For example, 89500 is stored as 1/89500
            // and read back as 1/that, rounded to 9 places.
            return Currency == "LBP" ? stored : decimal.Round(1m / stored, 9);
        }
    }

    public void SetDollarRate(decimal rate)
    {
        using var sync = BeginSyncCommand(nameof(SetDollarRate), new { rate });
        Need("admin");
        // Accepts rates above 0 and up to one billion.
        if (rate <= 0 || rate > 1_000_000_000) throw new BusinessException("سعر الدولار يجب أن يكون موجبًا.");
        Atomic(() =>
        {
            // The legacy exchange_rate key only has an UPDATE, so it must already exist.
            // dollar_rate is upserted.
            Execute("UPDATE settings SET value=$v WHERE key='exchange_rate'", ("v", (Currency == "LBP" ? rate : 1m / rate).ToString(CultureInfo.InvariantCulture)));
            Execute("INSERT INTO settings(key,value) VALUES('dollar_rate',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("v", rate.ToString(CultureInfo.InvariantCulture)));
            Audit("exchange_rate_changed", rate.ToString(CultureInfo.InvariantCulture));
            return 0;
        });
    }

    /// <summary>
    /// Returns the ingredients ordered by name, with their stored base quantity per recipe unit and
    /// the unit name and factor saved with the recipe.
    /// </summary>
    public IReadOnlyList<RecipeIngredient> Recipe(long productId)
    {
        Need();
        return Table("SELECT p.id,p.name,p.unit,c.qty,p.stock,p.value,c.unit_name,c.unit_factor FROM recipe_components c JOIN products p ON p.id=c.ingredient_id WHERE c.product_id=$id ORDER BY p.name", ("id", productId)).Rows.Cast<DataRow>()
            .Select(r => new RecipeIngredient((long)r["id"], (string)r["name"], (string)r["unit"], (long)r["qty"], (long)r["stock"], (long)r["value"], (string)r["unit_name"], decimal.Parse((string)r["unit_factor"], CultureInfo.InvariantCulture))).ToList();
    }

    /// <summary>
    /// Returns how many whole recipe units the ingredients allow: the minimum over components of
    /// available stock divided by the per-unit quantity. For example, 2500/1000 gives 2 and 700/300
    /// gives 2, so the result is 2. A recipe with no components, or any inactive ingredient, gives
    /// 0, and negative stock is clamped to 0.
    /// </summary>
    private long RecipeAvailable(long id, long? warehouse = null)
    {
        var rows = Table("SELECT c.ingredient_id,c.qty,p.active FROM recipe_components c JOIN products p ON p.id=c.ingredient_id WHERE c.product_id=$id", ("id", id));
        return rows.Rows.Count == 0 ? 0 : Math.Max(0, rows.Rows.Cast<DataRow>().Min(r => (long)r["active"] == 1 ? AvailableStock((long)r["ingredient_id"], warehouse, false) / (long)r["qty"] : 0));
    }

    public void SaveRecipe(long id, IReadOnlyList<RecipePart> components)
    {
        using var sync = BeginSyncCommand(nameof(SaveRecipe), new { id, components });
        Need("admin", "accountant");
        // Requires 1 to 50 components with no ingredient repeated.
        if (components.Count == 0 || components.Count > 50 || components.Select(c => c.IngredientId).Distinct().Count() != components.Count)
            throw new BusinessException("أضف من 1 إلى 50 مكونًا دون تكرار.");
        Atomic(() =>
        {
            if (ProductById(id).Kind != "recipe") throw new BusinessException("اختر صنفًا محضّرًا لإعداد الوصفة.");
            // Every component is validated before the old rows are deleted, so a rejected
            // component leaves the existing recipe untouched.
            foreach (var c in components)
            {
                var ingredient = ProductById(c.IngredientId);
                // Requiring stocked ingredients rules out recipe products, which are not stocked,
                // so recipes cannot nest; an ingredient equal to the recipe itself is also
                // refused.
                if (c.IngredientId == id || !ingredient.IsStocked || !ingredient.Active) throw new BusinessException("المكونات يجب أن تكون أصناف مخزون نشطة، دون وصفات متداخلة.");
                Money.Quantity(c.Quantity);
            }
            // Saving replaces the whole recipe rather than merging with it.
            Execute("DELETE FROM recipe_components WHERE product_id=$id", ("id", id));
            foreach (var component in components)
            {
                var ingredient = ProductById(component.IngredientId);
                // Without a named unit the ingredient's base unit is used with factor 1.
                var unit = component.Unit == null
                    ? new ProductUnit(ingredient.Unit, 1, false, false)
                    : Unit(component.IngredientId, component.Unit, false);
                // The quantity is stored converted to base units. The factor is stored as an
                // invariant string, which Recipe parses back with the same culture.
                Execute("INSERT INTO recipe_components(product_id,ingredient_id,qty,unit_name,unit_factor) VALUES($p,$i,$q,$u,$f)",
                    ("p", id), ("i", component.IngredientId), ("q", BaseQuantity(component.IngredientId, component.Quantity, component.Unit)),
                    ("u", unit.Name), ("f", unit.Factor.ToString(CultureInfo.InvariantCulture)));
            }
            Audit("recipe_saved", id.ToString(CultureInfo.InvariantCulture));
            return 0;
        });
    }

    public long SaveRecipeProduct(long id, string name, string? barcode, string? category, string unit, long price,
        decimal minimum, bool active, IReadOnlyList<RecipePart> components, bool? showInPos = null, ProductPricing? pricing = null)
    {
        using var sync = BeginSyncCommand(nameof(SaveRecipeProduct), new { id, name, barcode, category, unit, price, minimum, active, components, showInPos, pricing });
        Need("admin", "accountant");
        return Atomic(() =>
        {
            // The product is saved as kind "recipe" first, because SaveRecipe rejects any other
            // kind. Both steps run inside one Atomic call.
            var product = SaveProduct(id, name, barcode, category, unit, price, minimum, active, "recipe", showInPos, pricing);
            SaveRecipe(product, components);
            return product;
        });
    }

    /// <summary>
    /// Works in three passes: expand the lines into per-product demands, check the summed demand
    /// per product, then cost each demand cumulatively. Quantities are in thousandths of a unit.
    /// </summary>
    private List<Prepared> PrepareSaleStock(IReadOnlyList<Prepared> lines, long warehouse = 1)
    {
        var demands = new List<(int Line, long Product, long Quantity)>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Service lines consume no stock; they keep an empty consumption list and a cost of 0.
            if (line.Product.Kind == "service") continue;
            if (line.Product.IsStocked) demands.Add((i, line.Product.Id, line.Quantity));
            else
            {
                // Recipe lines must be whole units, that is, multiples of 1000.
                if (line.Quantity % 1000 != 0) throw new BusinessException("الصنف المحضّر يُباع بوحدات كاملة.");
                var recipe = Recipe(line.Product.Id);
                if (recipe.Count == 0) throw new BusinessException("حدد وصفة الصنف أولًا: " + line.Product.Name);
                // Each ingredient demand is its per-unit quantity times whole units sold; 150 per
                // unit for 2000 sold gives 300. checked makes overflow throw instead of wrapping.
                demands.AddRange(recipe.Select(ingredient => (i, ingredient.Id, checked(ingredient.Quantity * (line.Quantity / 1000)))));
            }
        }
        var products = demands.Select(d => d.Product).Distinct().ToDictionary(id => id, ProductById);
        foreach (var demand in demands.GroupBy(d => d.Product))
        {
            var product = products[demand.Key];
            // Demand is summed across all lines for a product. AllowNegativeStock skips only the
            // quantity test; inactive or unstocked products are still refused.
            if (!product.IsStocked || !product.Active || !AllowNegativeStock && demand.Sum(d => d.Quantity) > AvailableStock(product.Id, warehouse, false))
                throw new BusinessException("المخزون المتاح في المستودع لا يكفي أو المكون غير نشط: " + product.Name);
        }
        var consumedByProduct = new Dictionary<long, long>();
        var allocations = Enumerable.Range(0, lines.Count).Select(_ => new List<Consumption>()).ToArray();
        foreach (var demand in demands)
        {
            var product = products[demand.Product];
            var previous = consumedByProduct.GetValueOrDefault(product.Id);
            var current = checked(previous + demand.Quantity);
            var cost = CostThrough(product, current) - CostThrough(product, previous);
            allocations[demand.Line].Add(new Consumption(product.Id, demand.Quantity, cost));
            consumedByProduct[product.Id] = current;
        }
        // Each line's cost is the sum of its consumptions, and the consumption list is attached
        // alongside it.
        return [.. lines.Select((line, i) => line with { Cost = allocations[i].Sum(c => c.Cost), Consumed = allocations[i] })];
    }
}
