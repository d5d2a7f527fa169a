/*
 * Supports a journal-entry editor with a searchable account combo box, a bindable row model that
 * converts amounts into a basis currency, and a smoke test that drives the editor.
 * JournalAccountBox wraps a plain list source in a ListCollectionView and filters it by label as
 * the user types. JournalRow keeps one exchange rate in two forms, Rate as stored and RateInput as
 * shown, and every field change also raises notifications for the derived base-currency texts.
 * JournalSmoke creates a new store, opens windows off screen and checks layout, account search,
 * row handling and draft posting.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Bravivia.Core;
namespace Bravivia.Desktop;

/// <summary>
/// Editable combo box whose typed text filters the list instead of selecting or creating an entry;
/// items are Choice values exposing Value and Label.
/// </summary>
internal sealed class JournalAccountBox : ComboBox
{
    /// <summary>
    /// Set while this class itself changes the filter or ItemsSource, so the TextChanged handler
    /// ignores text changes those updates cause.
    /// </summary>
    bool changing;
    /// <summary>
    /// Text search is off so typing does not auto-select a match; the handler below filters
    /// instead, and opening the drop-down with an item selected clears the filter to show the full
    /// list again.
    /// </summary>
    public JournalAccountBox() { IsEditable = true; IsTextSearchEnabled = false; StaysOpenOnEdit = true; MinHeight = 38; SelectedValuePath = "Value"; DisplayMemberPath = "Label"; AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            // Only user typing counts: text set without keyboard focus, such as by a binding, and
            // sources not wrapped as a view are ignored.
            if (changing || !IsKeyboardFocusWithin || ItemsSource is not ListCollectionView view) return;
            // Text equal to the selected item's label came from selecting it, and filtering on it
            // would shrink the list to that one item.
            if (SelectedItem is Choice choice && Text == choice.Label) return;
            var query = Text; changing = true;
            // The query is captured so the filter closure keeps the typed text, and empty text
            // shows every item; typing 1100 keeps only labels containing 1100, ignoring case.
            try { view.Filter = o => o is Choice c && (query.Length == 0 || c.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)); IsDropDownOpen = true; }
            finally { changing = false; }
        })); DropDownOpened += (_, _) =>
        { if (SelectedItem is not null && ItemsSource is ListCollectionView view){ changing=true; try{view.Filter=null;}finally{changing=false;}} }; }
    protected override void OnItemsSourceChanged(System.Collections.IEnumerable? oldValue, System.Collections.IEnumerable? newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        // Plain lists are wrapped so the Filter used above exists; the reassignment calls this
        // method again with a ListCollectionView, which ends the wrapping.
        if (newValue is System.Collections.IList list && newValue is not ListCollectionView)
        { changing=true; try { ItemsSource=new ListCollectionView(list); } finally { changing=false; } }
    }
}
/// <summary>
/// One editable journal line bound to the grid; amounts and rates stay as typed strings and are
/// parsed only when read.
/// </summary>
internal sealed class JournalRow : INotifyPropertyChanged, IIdentifiedRow
{
    /// <summary>
    /// rates maps a currency code to its rate against basis, with missing codes counting as 1;
    /// inverseRate marks rates below 1, which are shown inverted.
    /// </summary>
    IReadOnlyList<Choice> accounts; string basis; IReadOnlyDictionary<string,decimal> rates; string account,debit,credit,note,currency,rate,rateInput; bool inverseRate;
    public JournalRow(long id, IReadOnlyList<Choice> accounts, string basis, IReadOnlyDictionary<string,decimal> rates){ this.accounts=accounts; this.basis=basis; this.rates=rates; account=""; debit="0"; credit="0"; note=""; currency=""; rate="1"; rateInput="1"; Id=id; }
    public long Id { get; }
    public string Account { get=>account; set { account=value??""; Changed(nameof(Account)); Changed(nameof(Name)); } }
    public string Name => accounts.FirstOrDefault(a=>a.Value==Account)?.Label ?? "";
    /// <summary>
    /// An empty currency means basis. The inverseRate flag is set before Rate because the Rate
    /// setter uses it to recompute RateInput.
    /// </summary>
    public string Currency { get=>currency.Length==0 ? basis : currency; set { if(currency==value) return; currency=value; inverseRate=rates.GetValueOrDefault(value,1m)<1m; Rate = rates.GetValueOrDefault(value,1m).ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture); Changed(nameof(Currency)); Changed(nameof(RateCaption)); } }
    public string Rate
    {
        get=>rate;
        set
        {
            rate=value;
            // For inverted rates the user sees 1/rate, rounded through G16 so a stored 1/89500
            // shows as 89500 instead of a long division tail; unparsable text, or zero when
            // inverted, is shown as typed.
            try
            {
                var amount=Parse(value);
                var displayed = inverseRate ? 1m/amount : amount;
                rateInput = decimal.Parse(displayed.ToString("G16", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { rateInput = value; }
            Changed(nameof(Rate));
            Changed(nameof(RateInput));
        }
    }
    public string RateInput
    {
        get=>rateInput;
        set
        {
            rateInput=value;
            try
            {
                var amount=Parse(value);
                // Maps shown text back to the stored form: with inversion, entering 89500 stores
                // 1/89500 = 0.0000111731843575418994413408, while zero or negative input is stored
                // uninverted.
                rate=(inverseRate && amount>0m ? 1m/amount : amount).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { rate=value; }
            Changed(nameof(RateInput));
            Changed(nameof(Rate));
        }
    }
    /// <summary>
    /// Labels what RateInput means: 1 basis = … currency when inverted, otherwise 1 currency = …
    /// basis.
    /// </summary>
    public string RateCaption => "1 " + (inverseRate ? basis : Currency) + " = … " + (inverseRate ? Currency : basis);
    public string Debit { get=>debit; set { debit=value; Changed(nameof(Debit)); } }
    public string Credit { get=>credit; set { credit=value; Changed(nameof(Credit)); } }
    public string Note { get=>note; set { note=value; Changed(nameof(Note)); } }
    /// <summary>
    /// Amount converted into basis at the current Rate; text that fails to parse or convert yields
    /// 0, so derived totals show 0 while a value is incomplete.
    /// </summary>
    public long BaseDebit => Convert(Debit);
    public long BaseCredit => Convert(Credit);
    public string BaseDebitText => Money.Major(BaseDebit,basis).ToString(Ui.NumberFormat(basis),System.Globalization.CultureInfo.InvariantCulture);
    public string BaseCreditText => Money.Major(BaseCredit,basis).ToString(Ui.NumberFormat(basis),System.Globalization.CultureInfo.InvariantCulture);
    public string RateEquation => "1 "+Currency+" = "+Rate+" "+basis;
    long Convert(string value){ try { return Money.Convert(Parse(value),Currency,basis,Parse(Rate)); } catch { return 0; } }
    /// <summary>
    /// Blank or whitespace text parses as zero.
    /// </summary>
    internal static decimal Parse(string text) => Money.Parse(string.IsNullOrWhiteSpace(text)?"0":text);
    /// <summary>
    /// Tells a blank line from one the user started; amounts count only when they parse to nonzero.
    /// </summary>
    public bool HasData => Account.Length>0 || Note.Length>0 || Number(Debit)!=0m || Number(Credit)!=0m;
    /// <summary>
    /// Only BusinessException maps to 0; any other exception from parsing propagates.
    /// </summary>
    public static decimal Number(string text) { try { return Parse(text); } catch(BusinessException) { return 0m; } }
    /// <summary>
    /// Unlike the display getters this has no fallback, so invalid rate or amount text throws here.
    /// </summary>
    public JournalEntryLine ToEntry() => new(Account,Currency,Parse(Rate),Parse(Debit),Parse(Credit),Note);
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each change also announces the three derived texts, since each depends on amounts, currency
    /// or rate.
    /// </summary>
    void Changed(string property) { foreach(var p in new[]{property,nameof(BaseDebitText),nameof(BaseCreditText),nameof(RateEquation)}) PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(p)); }
}
internal static class JournalSmoke
{
    /// <summary>
    /// Single throws when no element or more than one carries the automation id, so a duplicate id
    /// also fails the check.
    /// </summary>
    static T Find<T>(DependencyObject root, string id) where T:DependencyObject => ToolbarMenuSmoke.Tree(root).OfType<T>().Single(x=>AutomationProperties.GetAutomationId(x)==id);
    /// <summary>
    /// An empty call at ApplicationIdle lets queued bindings, filters and layout finish before
    /// checks read the tree.
    /// </summary>
    static void Pump(Window window) { window.Dispatcher.Invoke(()=>{}, System.Windows.Threading.DispatcherPriority.ApplicationIdle); window.UpdateLayout(); }
    internal static void Run(Action<string,Action> check, string folder)
    {
        // Kept so the outer finally can restore the UI language after the language loop.
        var original=L.Language;
        // A GUID in the file name gives each run its own database in the output folder.
        string database=Path.Combine(folder,"journals-"+Guid.NewGuid()+".db");
        var store=Bravivia.Core.Store.Create(database,"Journal QA","USD","admin","Journal-test-123");
        try
        {
            store.Login("admin","Journal-test-123",false);
            store.SetDollarRate(89500m);
            store.SetCurrencyRate("EUR",1.1m);
            // Windows sit far off screen and out of the taskbar, yet still lay out and render for
            // measuring and screenshots.
            MainWindow owner = new MainWindow(store) { WindowState=WindowState.Normal, Width=1280, Height=800, WindowStartupLocation=WindowStartupLocation.Manual, Left=-20000, Top=-20000, ShowInTaskbar=false };
            owner.Show();
            Window Open(JournalEntry? entry=null, int width=1280, int height=800)
            {
                var win=owner.JournalWindow(entry); win.WindowState=WindowState.Normal; win.Width=width; win.Height=height; win.Left=-20000; win.Top=-20000; win.WindowStartupLocation=WindowStartupLocation.Manual; win.ShowInTaskbar=false; win.Show(); Pump(win);
                return win;
            }
            try
            {
                // Each language runs at both sizes, and each combination saves a PNG named by
                // language and width into the folder.
                foreach(var lang in new[]{"ar","en"}) { L.SetLanguage(lang,false);
                    foreach(var size in new[]{new Size(1280,800),new Size(640,480)}) check($"Journal editor {lang} {size.Width} keeps rows, actions and active currencies reachable",()=>
                    { var win=Open(null,(int)size.Width,(int)size.Height);
                        try
                        {
                            var grid=Find<DataGrid>(win,"JournalLines"); if(grid.ActualHeight<90) throw new Exception("Grid lost available height: "+grid.ActualHeight);
                            // Each button's bounds are mapped into window coordinates; anything
                            // past the right or bottom edge or narrower than 30 pixels counts as
                            // clipped.
                            foreach(var id in new[]{"SaveJournalDraft","PostJournal","NewJournalAccount"}){ var b=Find<Button>(win,id); var r=b.TransformToAncestor(win).TransformBounds(new Rect(b.RenderSize)); if(r.Bottom>win.ActualHeight || r.Right>win.ActualWidth || b.ActualWidth<30) throw new Exception("Action clipped: "+id); }
                            // The grid's only combo box that is not an account picker is the
                            // currency picker, which must list exactly three currencies.
                            var rateBox=ToolbarMenuSmoke.Tree(grid).OfType<ComboBox>().Where(b=>b is not JournalAccountBox).Single();
                            if(((System.Windows.Data.CollectionView)rateBox.Items).Count!=3) throw new Exception("Missing active currencies");
                            var png=new System.Windows.Media.Imaging.PngBitmapEncoder(); var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)win.ActualWidth,(int)win.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(win); png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using var image=File.Create(Path.Combine(folder,$"journal-{lang}-{size.Width}.png")); png.Save(image);
                        }
                        finally { win.Close(); } });
                }
                check("Searchable journal account picker selects existing account and never creates from typed text",()=>{
                    var win=Open();
                    try
                    {
                        // Text is typed into the template's editable text box after focusing it,
                        // because the filter handler ignores changes without keyboard focus.
                        var box=ToolbarMenuSmoke.Tree(win).OfType<JournalAccountBox>().Single(); box.ApplyTemplate(); var editor=(TextBox)box.Template.FindName("PART_EditableTextBox",box); editor.Focus(); editor.Text="1100"; Pump(win);
                        if(!box.Items.Cast<Choice>().Any(c=>c.Value=="1100") || box.Items.Count>3) throw new Exception("Account search did not filter");
                        box.SelectedValue="1100"; box.IsDropDownOpen=false; Pump(win);
                        var rows=(ObservableCollection<JournalRow>)Find<DataGrid>(win,"JournalLines").ItemsSource; if(rows[0].Account!="1100") throw new Exception("Account selection not bound");
                        editor.Focus(); editor.Text="not an existing account"; Pump(win);
                        // Unmatched text must leave an empty list and clear the bound account
                        // rather than create one.
                        if(box.Items.Count!=0 || rows[0].Account!="") throw new Exception("Arbitrary account text remained selected");
                    }
                    finally { win.Close(); } });

                check("Journal new rows copy notes, balance amounts and select a neighbor after delete",()=>
                {
                    var win=Open();
                    try
                    {
                        // With description copying on, the added line must carry the note and a
                        // credit of 895000 balancing the first debit; deleting that line must then
                        // select the first row.
                        var grid=Find<DataGrid>(win,"JournalLines"); var rows=(ObservableCollection<JournalRow>)grid.ItemsSource; rows[0].Account="1100"; rows[0].Currency="LBP"; rows[0].Debit="895000"; rows[0].Note="Opening cash"; Find<CheckBox>(win,"CopyJournalDescription").IsChecked=true; ToolbarMenuSmoke.Invoke(win,"AddJournalLine"); Pump(win);
                        if(rows.Count!=2 || rows[1].Note!="Opening cash" || JournalRow.Parse(rows[1].Credit)!=895000) throw new Exception("New row note/balance wrong"); rows[1].Account="3000"; ToolbarMenuSmoke.Invoke(win,"DeleteJournalLine"); Pump(win);
                        if(rows.Count!=1 || grid.SelectedItem!=rows[0]) throw new Exception("Row selection lost after delete");
                    }
                    finally { win.Close(); }
                });
                check("Desktop draft save/reopen/post preserves original rates and row notes",()=>
                {
                    var win=Open();
                    var rows=(ObservableCollection<JournalRow>)Find<DataGrid>(win,"JournalLines").ItemsSource;
                    Find<TextBox>(win,"JournalDescription").Text="Draft for later"; rows[0].Currency="LBP"; rows[0].Debit="895000"; rows[0].Note="Need account"; ToolbarMenuSmoke.Invoke(win,"SaveJournalDraft");
                    // The draft is saved without an account, checking that incomplete lines
                    // survive saving.
                    var draft=store.JournalDrafts().Single(); if(draft.Lines[0].Note!="Need account" || draft.Lines[0].Account!="") throw new Exception("Incomplete draft not preserved");
                    var reopened=Open(draft);
                    try
                    {
                        var completeRows=(ObservableCollection<JournalRow>)Find<DataGrid>(reopened,"JournalLines").ItemsSource; completeRows[0].Account="1100"; ToolbarMenuSmoke.Invoke(reopened,"AddJournalLine"); Pump(reopened); completeRows[1].Account="3000"; ToolbarMenuSmoke.Invoke(reopened,"PostJournal");
                        // The posted line must keep the rate 0.0000111731843575418994413408, which
                        // is 1/89500 to 28 decimals, and posting must remove the draft.
                        var posted=store.GetJournalEntry(draft.Id); if(!posted.JournalId.HasValue || posted.Lines[0].Rate!=0.0000111731843575418994413408m || store.JournalDrafts().Count!=0) throw new Exception("Draft not posted correctly");
                    }
                    finally { reopened.Close(); }
                });
            }
            finally { owner.FinishSmoke(); L.SetLanguage(original,false); }
        }
        finally { store.Dispose(); }
    }
}
