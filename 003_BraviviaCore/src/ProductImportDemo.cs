/*
 * Builds a fixed demo catalogue of product import rows from twenty built-in categories, each
 * holding fifteen bilingual products (a count checked at run time), priced and labelled for one
 * currency and language. Create walks Groups in order and splits each category's name list into
 * Arabic and English pairs. It derives a price from the category's base amount and the product's
 * position, then assigns units, conversion factors and opening stock by that position. Four
 * categories, chosen by their index in Groups, replace these defaults: two are sold by weight, one
 * is raw material measured in grams and one holds services. A malformed name list, or a total that
 * differs from ProductImportFile.TemplateProductCount, throws InvalidOperationException.
 */
namespace Bravivia.Core;

internal static class ProductImportDemo
{
    /// <summary>
    /// Returns rows in Groups order, numbered consecutively from 1 across all categories. The
    /// currency decides how every price is scaled and rounded, while the language only picks
    /// category and unit labels, because each product name always carries both languages.
    /// </summary>
    internal static IReadOnlyList<ProductImportRow> Create(string currency, string language)
    {
        // Supplies the Code and MinorDigits values that drive every price computed below.
        CurrencyDefinition info = CurrencyCatalog.Get(currency);
        // Only "en", in any letter case, selects English, and every other value selects Arabic. A
        // null language throws here because Equals is called on it.
        bool english = language.Equals("en", StringComparison.OrdinalIgnoreCase);
        string T(string arabic, string englishText) => english ? englishText : arabic;
        // The base amount is multiplied by 50,000 when the code is exactly "LBP", by 100 for any
        // other currency with no minor digits, and by 1 otherwise. It is then rounded to
        // MinorDigits places with halves going away from zero. For example, 1.54 stays 1.54 for a
        // two-digit currency and becomes 154 for a zero-digit one.
        decimal Amount(decimal value) => decimal.Round(
            value * (info.Code == "LBP"
                ? 50_000m
                : info.MinorDigits == 0 ? 100m : 1m),
            info.MinorDigits,
            MidpointRounding.AwayFromZero);

        // Reserves room for fifteen rows per category, the count enforced below, so the list does
        // not grow while it is filled.
        var rows = new List<ProductImportRow>(Groups.Length * 15);
        // groupIndex is the category's position in Groups, and the special cases below match on
        // it. Reordering or inserting groups therefore changes which categories are sold by
        // weight, treated as raw material or treated as services.
        foreach ((Group group, int groupIndex) in Groups.Select((g, i) => (g, i)))
        {
            // TrimEntries strips spaces around each line and RemoveEmptyEntries drops blank lines,
            // so a trailing newline does not count as an extra product.
            string[] names = group.Names.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (names.Length != 15)
            {
                throw new InvalidOperationException("Each demo category must contain 15 products.");
            }
            // productIndex runs from 0 to 14 within the category and drives the price step, the
            // carton pattern, the pack pattern and the opening stock cycle.
            foreach ((string pair, int productIndex) in names.Select((n, i) => (n, i)))
            {
                // StringSplitOptions.None keeps empty halves, so "Cola|" still yields two parts
                // and passes. A line with no '|' or with two of them throws.
                string[] parts = pair.Split('|', StringSplitOptions.None);
                if (parts.Length != 2)
                {
                    throw new InvalidOperationException("Demo names require Arabic and English.");
                }
                // One-based position across the whole catalogue. For example, the first product of
                // the second category gets 16.
                int number = rows.Count + 1;
                // Each position adds 0.175 and every index not divisible by three adds a further
                // 0.09 or 0.18. For example, base 0.75 at index 4 gives 0.75 + 0.7 + 0.09 = 1.54
                // before Amount scales and rounds it.
                decimal price = Amount(group.Price + productIndex * 0.175m + productIndex % 3 * 0.09m);
                string unit = T("قطعة", "piece");
                // Indices 0, 5 and 10 are bought by the carton of 12 with factor 12, and the rest
                // are bought by the piece with factor 1.
                string itemUnit = productIndex % 5 == 0
                    ? T("كرتون 12", "Carton of 12")
                    : unit;
                decimal itemFactor = productIndex % 5 == 0 ? 12m : 1m;
                // By default the product sells in its own unit, at factor 1 and at the base price.
                string saleUnit = unit;
                decimal saleFactor = 1m;
                decimal salePrice = price;
                string kind = "stock";
                // Cycles 3, 4, 5, 6 by index, so index 4 returns to 3.
                decimal opening = 3m + productIndex % 4;
                // Fresh fruit and fresh vegetables use kg for both stock and purchase, and factor
                // 1 replaces any carton set above.
                if (groupIndex is 13 or 14)
                {
                    unit = itemUnit = T("كغ", "kg");
                    itemFactor = 1m;
                    // Indices 0, 3, 6, 9 and 12 sell as half-kilogram packs at factor 0.5, and the
                    // others sell by the kg.
                    saleUnit = productIndex % 3 == 0 ? T("عبوة 500 غرام", "500 g pack") : unit;
                    saleFactor = productIndex % 3 == 0 ? 0.5m : 1m;
                    // Re-rounds after halving. For example, base 1.25 at index 3 gives 1.775,
                    // which rounds to 1.78, so the pack sells at 0.89. At index 0 the price is
                    // 1.25 and 0.625 rounds to 0.63.
                    salePrice = decimal.Round(price * saleFactor, info.MinorDigits, MidpointRounding.AwayFromZero);
                }
                else if (groupIndex == 18)
                {
                    // Raw ingredients are stocked in grams but bought and sold by the kg, so 1000
                    // links the two units, and every one starts with 500 in stock.
                    kind = "raw";
                    unit = T("غرام", "g");
                    itemUnit = saleUnit = T("كغ", "kg");
                    saleFactor = 1000m;
                    itemFactor = saleFactor;
                    opening = 500m;
                    // Replaces the Amount result with a fixed figure: 100 for "LBP", 1 for other
                    // zero-digit currencies, otherwise one smallest unit, for example 0.01 when
                    // MinorDigits is 2. salePrice is not reassigned here, so it keeps the Amount
                    // result computed above.
                    price = info.Code == "LBP"
                        ? 100m
                        : info.MinorDigits == 0 ? 1m : 1m / (decimal)Math.Pow(10, info.MinorDigits);
                }
                else if (groupIndex == 19)
                {
                    // Services use one label for all three units, no conversion and no opening
                    // stock, but keep the position-based price.
                    kind = "service";
                    string service = T("خدمة", "service");
                    unit = itemUnit = saleUnit = service;
                    itemFactor = saleFactor = 1m;
                    opening = 0m;
                }
                // The first value passed is number + 1, so the first product gets 2 while its
                // codes below use number itself.
                rows.Add(new ProductImportRow(
                    number + 1,
                    parts[0] + " / " + parts[1],
                    "002100" + number.ToString("D6", System.Globalization.CultureInfo.InvariantCulture),
                    number % 10 == 0
                        ? "002200" + number.ToString("D6", System.Globalization.CultureInfo.InvariantCulture)
                        : "",
                    T(group.Arabic, group.English),
                    unit,
                    price,
                    opening,
                    kind,
                    itemUnit,
                    itemFactor,
                    saleUnit,
                    saleFactor,
                    salePrice,
                    "",
                    null));
            }
        }
        // Guards against Groups no longer holding the number of products that
        // ProductImportFile.TemplateProductCount expects.
        if (rows.Count != ProductImportFile.TemplateProductCount)
        {
            throw new InvalidOperationException("Invalid demo catalogue size.");
        }
        return rows;
    }

    /// <summary>
    /// Price is the category's base amount before position steps and currency scaling. Names holds
    /// one "Arabic|English" pair per line.
    /// </summary>
    private sealed record Group(string Arabic, string English, decimal Price, string Names);

    /// <summary>
    /// Order matters: indices 13 and 14 (fresh fruit and vegetables), 18 (raw ingredients) and 19
    /// (services) are special-cased in Create, and each entry must hold exactly fifteen name lines.
    /// </summary>
    private static readonly Group[] Groups =
    [
        new("المشروبات الغازية", "Soft drinks", 0.75m, "كولا 330 مل|Cola 330 ml\nكولا خالية من السكر 330 مل|Sugar-free cola 330 ml\nكولا 1 لتر|Cola 1 L\nكولا 2 لتر|Cola 2 L\nليمون غازي 330 مل|Lemon soda 330 ml\nليمون غازي 1 لتر|Lemon soda 1 L\nبرتقال غازي 330 مل|Orange soda 330 ml\nبرتقال غازي 1 لتر|Orange soda 1 L\nتفاح غازي 330 مل|Apple soda 330 ml\nعنب غازي 330 مل|Grape soda 330 ml\nمشروب زنجبيل 250 مل|Ginger ale 250 ml\nمياه تونيك 250 مل|Tonic water 250 ml\nصودا 250 مل|Club soda 250 ml\nمشروب طاقة 250 مل|Energy drink 250 ml\nمشروب طاقة خال من السكر 250 مل|Sugar-free energy drink 250 ml"),
        new("المياه والعصائر", "Water and juices", 0.5m, "مياه معدنية 500 مل|Mineral water 500 ml\nمياه معدنية 1.5 لتر|Mineral water 1.5 L\nمياه معدنية 5 لتر|Mineral water 5 L\nمياه غازية 500 مل|Sparkling water 500 ml\nعصير برتقال 250 مل|Orange juice 250 ml\nعصير تفاح 250 مل|Apple juice 250 ml\nعصير مانجو 250 مل|Mango juice 250 ml\nعصير أناناس 250 مل|Pineapple juice 250 ml\nعصير رمان 250 مل|Pomegranate juice 250 ml\nعصير خوخ 250 مل|Peach juice 250 ml\nعصير جوافة 250 مل|Guava juice 250 ml\nعصير فواكه مشكلة 1 لتر|Mixed fruit juice 1 L\nعصير عنب 1 لتر|Grape juice 1 L\nليموناضة 1 لتر|Lemonade 1 L\nماء جوز الهند 330 مل|Coconut water 330 ml"),
        new("القهوة والشاي", "Coffee and tea", 2.5m, "قهوة تركية 250 غرام|Turkish coffee 250 g\nقهوة إسبريسو مطحونة 250 غرام|Ground espresso coffee 250 g\nحبوب قهوة عربية 250 غرام|Arabica coffee beans 250 g\nقهوة سريعة الذوبان 100 غرام|Instant coffee 100 g\nقهوة منزوعة الكافيين 100 غرام|Decaffeinated coffee 100 g\nكبسولات قهوة 10 حبات|Coffee capsules 10 pack\nأكياس كابتشينو 10 حبات|Cappuccino sachets 10 pack\nشاي أسود 25 كيس|Black tea 25 bags\nشاي أخضر 25 كيس|Green tea 25 bags\nشاي بالنعناع 20 كيس|Mint tea 20 bags\nبابونج 20 كيس|Chamomile tea 20 bags\nيانسون 20 كيس|Anise tea 20 bags\nشاي زنجبيل 20 كيس|Ginger tea 20 bags\nكركديه 100 غرام|Hibiscus tea 100 g\nشاي إيرل غراي 25 كيس|Earl Grey tea 25 bags"),
        new("الألبان والأجبان", "Dairy and cheese", 1.25m, "حليب كامل الدسم 1 لتر|Whole milk 1 L\nحليب قليل الدسم 1 لتر|Low-fat milk 1 L\nحليب خال من اللاكتوز 1 لتر|Lactose-free milk 1 L\nحليب بالشوكولاتة 250 مل|Chocolate milk 250 ml\nلبن طبيعي 500 غرام|Plain yogurt 500 g\nلبن بالفراولة 125 غرام|Strawberry yogurt 125 g\nلبنة 400 غرام|Labneh 400 g\nعيران 250 مل|Ayran 250 ml\nجبنة بيضاء 250 غرام|White cheese 250 g\nجبنة حلوم 250 غرام|Halloumi cheese 250 g\nجبنة عكاوي 250 غرام|Akkawi cheese 250 g\nجبنة شيدر شرائح 200 غرام|Cheddar slices 200 g\nجبنة موزاريلا 200 غرام|Mozzarella cheese 200 g\nزبدة غير مملحة 200 غرام|Unsalted butter 200 g\nكريمة طبخ 200 مل|Cooking cream 200 ml"),
        new("الخبز والمخبوزات", "Bread and bakery", 0.75m, "خبز عربي أبيض 6 أرغفة|White pita bread 6 pack\nخبز عربي أسمر 6 أرغفة|Wholemeal pita bread 6 pack\nخبز توست أبيض|White toast loaf\nخبز توست حبوب كاملة|Wholegrain toast loaf\nخبز برغر 4 حبات|Burger buns 4 pack\nخبز هوت دوغ 4 حبات|Hot dog rolls 4 pack\nكرواسون زبدة|Butter croissant\nكرواسون شوكولاتة|Chocolate croissant\nمافن فانيلا|Vanilla muffin\nمافن توت|Blueberry muffin\nكعك بالسمسم 250 غرام|Sesame bread rings 250 g\nرقائق تورتيلا 6 حبات|Tortilla wraps 6 pack\nخبز باغيت|Baguette\nبقسماط 250 غرام|Rusks 250 g\nكيك ليمون 400 غرام|Lemon loaf cake 400 g"),
        new("الشوكولاتة والحلويات", "Chocolate and sweets", 0.6m, "شوكولاتة حليب 100 غرام|Milk chocolate 100 g\nشوكولاتة داكنة 100 غرام|Dark chocolate 100 g\nشوكولاتة بيضاء 100 غرام|White chocolate 100 g\nشوكولاتة بالبندق 100 غرام|Hazelnut chocolate 100 g\nلوح شوكولاتة بالكراميل|Caramel chocolate bar\nلوح شوكولاتة بجوز الهند|Coconut chocolate bar\nويفر فانيلا 100 غرام|Vanilla wafers 100 g\nويفر كاكاو 100 غرام|Cocoa wafers 100 g\nبسكويت زبدة 200 غرام|Butter biscuits 200 g\nبسكويت شوفان 200 غرام|Oat biscuits 200 g\nبسكويت محشو بالتمر 200 غرام|Date-filled biscuits 200 g\nحلوى فواكه 150 غرام|Fruit candy 150 g\nعلكة نعناع 10 قطع|Mint gum 10 pieces\nمارشميلو 150 غرام|Marshmallows 150 g\nراحة بالفستق 250 غرام|Pistachio Turkish delight 250 g"),
        new("المقرمشات والمكسرات", "Snacks and nuts", 0.7m, "شيبس ملح 50 غرام|Salted crisps 50 g\nشيبس جبنة 50 غرام|Cheese crisps 50 g\nشيبس خل 50 غرام|Vinegar crisps 50 g\nشيبس بابريكا 50 غرام|Paprika crisps 50 g\nرقائق ذرة 100 غرام|Corn chips 100 g\nفشار جاهز 80 غرام|Ready-to-eat popcorn 80 g\nفشار للميكروويف 100 غرام|Microwave popcorn 100 g\nمقرمشات جبنة 100 غرام|Cheese crackers 100 g\nبريتزل 100 غرام|Pretzels 100 g\nفول سوداني مملح 150 غرام|Salted peanuts 150 g\nلوز محمص 150 غرام|Roasted almonds 150 g\nكاجو محمص 150 غرام|Roasted cashews 150 g\nفستق محمص 150 غرام|Roasted pistachios 150 g\nبذور دوار الشمس 150 غرام|Sunflower seeds 150 g\nمكسرات مشكلة 200 غرام|Mixed nuts 200 g"),
        new("الأرز والحبوب", "Rice and grains", 1.5m, "أرز بسمتي 1 كغ|Basmati rice 1 kg\nأرز طويل الحبة 1 كغ|Long-grain rice 1 kg\nأرز قصير الحبة 1 كغ|Short-grain rice 1 kg\nأرز بني 1 كغ|Brown rice 1 kg\nبرغل ناعم 1 كغ|Fine bulgur 1 kg\nبرغل خشن 1 كغ|Coarse bulgur 1 kg\nعدس أحمر 1 كغ|Red lentils 1 kg\nعدس بني 1 كغ|Brown lentils 1 kg\nحمص حب 1 كغ|Dried chickpeas 1 kg\nفاصوليا بيضاء 1 كغ|Dried white beans 1 kg\nفاصوليا حمراء 1 كغ|Dried red beans 1 kg\nشوفان 500 غرام|Rolled oats 500 g\nكينوا 500 غرام|Quinoa 500 g\nفريكة 500 غرام|Freekeh 500 g\nسميد 1 كغ|Semolina 1 kg"),
        new("المعكرونة والنودلز", "Pasta and noodles", 1.1m, "سباغيتي 500 غرام|Spaghetti 500 g\nبيني 500 غرام|Penne 500 g\nفوسيلي 500 غرام|Fusilli 500 g\nفارفالي 500 غرام|Farfalle 500 g\nفيتوتشيني 500 غرام|Fettuccine 500 g\nلازانيا 500 غرام|Lasagne sheets 500 g\nمعكرونة أصداف 500 غرام|Shell pasta 500 g\nمعكرونة قمح كامل 500 غرام|Wholewheat pasta 500 g\nمعكرونة خالية من الغلوتين 400 غرام|Gluten-free pasta 400 g\nشعيرية 250 غرام|Vermicelli 250 g\nلسان عصفور 500 غرام|Orzo 500 g\nنودلز دجاج 75 غرام|Chicken noodles 75 g\nنودلز خضار 75 غرام|Vegetable noodles 75 g\nنودلز حارة 75 غرام|Spicy noodles 75 g\nنودلز أرز 250 غرام|Rice noodles 250 g"),
        new("المعلبات", "Canned foods", 1.3m, "تونة بالماء 160 غرام|Tuna in water 160 g\nتونة بالزيت 160 غرام|Tuna in oil 160 g\nسردين 125 غرام|Sardines 125 g\nذرة حلوة 340 غرام|Sweetcorn 340 g\nبازيلا 400 غرام|Canned peas 400 g\nفطر شرائح 400 غرام|Sliced mushrooms 400 g\nفول مدمس 400 غرام|Fava beans 400 g\nحمص معلب 400 غرام|Canned chickpeas 400 g\nفاصوليا بالصلصة 400 غرام|Baked beans 400 g\nطماطم مقشرة 400 غرام|Peeled tomatoes 400 g\nمعجون طماطم 200 غرام|Tomato paste 200 g\nورق عنب 500 غرام|Preserved vine leaves 500 g\nأناناس معلب 565 غرام|Canned pineapple 565 g\nخوخ معلب 425 غرام|Canned peaches 425 g\nحليب مكثف 397 غرام|Condensed milk 397 g"),
        new("الصلصات والبهارات", "Sauces and spices", 1.25m, "كاتشب 500 غرام|Ketchup 500 g\nمايونيز 250 غرام|Mayonnaise 250 g\nخردل 250 غرام|Mustard 250 g\nصلصة حارة 150 مل|Hot sauce 150 ml\nصلصة صويا 150 مل|Soy sauce 150 ml\nصلصة باربكيو 250 غرام|Barbecue sauce 250 g\nصلصة معكرونة 400 غرام|Pasta sauce 400 g\nدبس رمان 250 مل|Pomegranate molasses 250 ml\nملح طعام 1 كغ|Table salt 1 kg\nفلفل أسود 50 غرام|Black pepper 50 g\nكمون 50 غرام|Cumin 50 g\nقرفة 50 غرام|Cinnamon 50 g\nبابريكا 50 غرام|Paprika 50 g\nزعتر 250 غرام|Za'atar 250 g\nسبع بهارات 50 غرام|Seven-spice blend 50 g"),
        new("الزيوت والمربيات", "Oils and spreads", 2.2m, "زيت زيتون 500 مل|Olive oil 500 ml\nزيت دوار الشمس 1 لتر|Sunflower oil 1 L\nزيت ذرة 1 لتر|Corn oil 1 L\nزيت كانولا 1 لتر|Canola oil 1 L\nزيت سمسم 250 مل|Sesame oil 250 ml\nسمنة 500 غرام|Ghee 500 g\nطحينة 400 غرام|Tahini 400 g\nزبدة فول سوداني 340 غرام|Peanut butter 340 g\nكريمة بندق 350 غرام|Hazelnut spread 350 g\nعسل 500 غرام|Honey 500 g\nمربى فراولة 350 غرام|Strawberry jam 350 g\nمربى مشمش 350 غرام|Apricot jam 350 g\nمربى تين 350 غرام|Fig jam 350 g\nدبس تمر 450 غرام|Date syrup 450 g\nحلاوة طحينية 400 غرام|Halva 400 g"),
        new("الأطعمة المجمدة", "Frozen foods", 2.5m, "بازيلا مجمدة 400 غرام|Frozen peas 400 g\nذرة مجمدة 400 غرام|Frozen corn 400 g\nسبانخ مجمدة 400 غرام|Frozen spinach 400 g\nخضار مشكلة مجمدة 400 غرام|Frozen mixed vegetables 400 g\nبروكلي مجمد 400 غرام|Frozen broccoli 400 g\nبطاطا مقلية مجمدة 1 كغ|Frozen French fries 1 kg\nتوت مشكل مجمد 400 غرام|Frozen mixed berries 400 g\nفراولة مجمدة 400 غرام|Frozen strawberries 400 g\nبيتزا جبنة مجمدة|Frozen cheese pizza\nعجينة رقائق مجمدة 500 غرام|Frozen puff pastry 500 g\nناجتس دجاج 400 غرام|Chicken nuggets 400 g\nأصابع سمك 400 غرام|Fish fingers 400 g\nآيس كريم فانيلا 1 لتر|Vanilla ice cream 1 L\nآيس كريم شوكولاتة 1 لتر|Chocolate ice cream 1 L\nآيس كريم فراولة 1 لتر|Strawberry ice cream 1 L"),
        new("الفواكه الطازجة", "Fresh fruit", 1.25m, "تفاح أحمر|Red apples\nتفاح أخضر|Green apples\nموز|Bananas\nبرتقال|Oranges\nليمون|Lemons\nيوسفي|Mandarins\nإجاص|Pears\nخوخ|Peaches\nمشمش|Apricots\nبرقوق|Plums\nعنب أخضر|Green grapes\nعنب أسود|Black grapes\nفراولة طازجة|Fresh strawberries\nكيوي|Kiwi fruit\nمانجو|Mangoes"),
        new("الخضروات الطازجة", "Fresh vegetables", 0.8m, "طماطم|Tomatoes\nخيار|Cucumbers\nبطاطا|Potatoes\nبصل أصفر|Yellow onions\nبصل أحمر|Red onions\nجزر|Carrots\nكوسا|Courgettes\nباذنجان|Aubergines\nفلفل أخضر|Green peppers\nفلفل أحمر|Red peppers\nقرنبيط|Cauliflower\nملفوف أبيض|White cabbage\nملفوف أحمر|Red cabbage\nبروكلي طازج|Fresh broccoli\nشمندر|Beetroot"),
        new("التنظيف المنزلي", "Household cleaning", 1.5m, "سائل جلي ليمون 750 مل|Lemon washing-up liquid 750 ml\nسائل جلي تفاح 750 مل|Apple washing-up liquid 750 ml\nمسحوق غسيل 1 كغ|Laundry powder 1 kg\nسائل غسيل 1 لتر|Laundry liquid 1 L\nمنعم أقمشة 1 لتر|Fabric softener 1 L\nمبيض 1 لتر|Bleach 1 L\nمنظف أرضيات 1 لتر|Floor cleaner 1 L\nمنظف زجاج 500 مل|Glass cleaner 500 ml\nمنظف حمام 750 مل|Bathroom cleaner 750 ml\nمزيل دهون 500 مل|Degreaser 500 ml\nمعقم أسطح 500 مل|Surface disinfectant 500 ml\nإسفنج جلي 3 قطع|Dish sponges 3 pack\nقفازات تنظيف زوج|Cleaning gloves pair\nأكياس قمامة 20 كيس|Bin bags 20 pack\nممسحة ألياف دقيقة|Microfibre cleaning cloth"),
        new("العناية الشخصية", "Personal care", 1.8m, "صابون زيت زيتون 125 غرام|Olive oil soap 125 g\nصابون سائل 500 مل|Liquid hand soap 500 ml\nشامبو للشعر العادي 400 مل|Normal hair shampoo 400 ml\nشامبو ضد القشرة 400 مل|Anti-dandruff shampoo 400 ml\nبلسم شعر 400 مل|Hair conditioner 400 ml\nجل استحمام 400 مل|Shower gel 400 ml\nمعجون أسنان 100 مل|Toothpaste 100 ml\nفرشاة أسنان ناعمة|Soft toothbrush\nغسول فم 250 مل|Mouthwash 250 ml\nمزيل عرق 150 مل|Deodorant 150 ml\nكريم يدين 75 مل|Hand cream 75 ml\nمرطب شفاه|Lip balm\nأعواد قطن 100 عود|Cotton buds 100 pack\nقطن تجميلي 80 قطعة|Cotton pads 80 pack\nمناديل مبللة 60 منديل|Wet wipes 60 pack"),
        new("الورق والتغليف", "Paper and packaging", 1.0m, "مناديل وجه 200 منديل|Facial tissues 200 sheets\nمناديل سفرة 100 منديل|Table napkins 100 pack\nمحارم مطبخ لفتان|Kitchen towels 2 rolls\nورق حمام 4 لفات|Toilet tissue 4 rolls\nورق ألمنيوم 10 أمتار|Aluminium foil 10 m\nنايلون تغليف 30 متر|Cling film 30 m\nورق خبز 10 أمتار|Baking paper 10 m\nأكياس حفظ طعام 30 كيس|Food storage bags 30 pack\nأكياس تجميد 20 كيس|Freezer bags 20 pack\nأكواب ورقية 50 كوب|Paper cups 50 pack\nأطباق ورقية 25 طبق|Paper plates 25 pack\nعلب وجبات 10 علب|Takeaway boxes 10 pack\nأكياس ورقية 25 كيس|Paper bags 25 pack\nشفاطات ورقية 50 قطعة|Paper straws 50 pack\nلفافة إيصالات حرارية 80 مم|Thermal receipt roll 80 mm"),
        new("المواد الخام", "Raw ingredients", 4.0m, "حبوب إسبريسو للوصفات|Espresso beans for recipes\nبن تركي للوصفات|Turkish coffee for recipes\nكاكاو خام|Cocoa powder ingredient\nسكر أبيض خام|White sugar ingredient\nسكر بني خام|Brown sugar ingredient\nطحين أبيض خام|Plain flour ingredient\nحليب مجفف خام|Milk powder ingredient\nمسحوق فانيلا خام|Vanilla powder ingredient\nقرفة مطحونة خام|Ground cinnamon ingredient\nشوكولاتة داكنة للوصفات|Dark chocolate ingredient\nرقائق شوكولاتة خام|Chocolate chips ingredient\nلوز مطحون خام|Ground almonds ingredient\nفستق مجروش خام|Crushed pistachios ingredient\nجوز هند مبشور خام|Desiccated coconut ingredient\nنشا ذرة خام|Corn starch ingredient"),
        new("الخدمات", "Services", 2.0m, "بلياردو نصف ساعة|Billiards 30 minutes\nبلياردو ساعة|Billiards 1 hour\nتنس طاولة نصف ساعة|Table tennis 30 minutes\nتنس طاولة ساعة|Table tennis 1 hour\nألعاب إلكترونية نصف ساعة|Gaming 30 minutes\nألعاب إلكترونية ساعة|Gaming 1 hour\nطباعة أبيض وأسود صفحة|Black-and-white printing per page\nطباعة ملونة صفحة|Colour printing per page\nمسح ضوئي صفحة|Document scanning per page\nتغليف حراري ورقة|Laminating per sheet\nتوصيل محلي|Local delivery\nتغليف هدية|Gift wrapping\nحجز غرفة اجتماع ساعة|Meeting room 1 hour\nتأجير جهاز عرض ساعة|Projector rental 1 hour\nخدمة تركيب بسيطة|Basic installation service"),
    ];
}
