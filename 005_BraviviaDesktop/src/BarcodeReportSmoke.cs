/*
 * Runs UI smoke tests for product barcodes, label printing and the invoice-items report against a
 * throwaway store, once in Arabic and once in English, and then checks one printed label end to
 * end. A temporary database is seeded with two stock products, one purchase and one sale. A single
 * off-screen main window is shared by all tests, so each test resets the window size and view it
 * needs. Every test finds controls by automation id over the whole visual tree, pumps the
 * dispatcher to idle before asserting, and saves PNG snapshots into the given folder. The final
 * test renders a label bitmap and decodes it back with ZXing.
 */
using Bravivia.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace Bravivia.Desktop;

internal static class BarcodeReportSmoke
{
   /// <summary>
   /// Yields the node itself and then its descendants depth-first, so a search also matches the
   /// root.
   /// </summary>
   static IEnumerable<DependencyObject> Children(DependencyObject p)
   {
      yield return p;
      for(var i=0;i<VisualTreeHelper.GetChildrenCount(p);i++)
         foreach(var b in Children(VisualTreeHelper.GetChild(p,i))) yield return b;
   }
   /// <summary>
   /// Single throws when the id matches zero or several controls of that type, so duplicate or
   /// missing automation ids fail the test.
   /// </summary>
   static T Find<T>(DependencyObject p,string id)where T:DependencyObject
      =>Children(p).OfType<T>().Single(c=>AutomationProperties.GetAutomationId(c)==id);
   /// <summary>
   /// Waits until the dispatcher reaches idle priority so queued layout and binding work has run
   /// before the test reads sizes or items.
   /// </summary>
   static void Pump(Window w){w.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);w.UpdateLayout();}
   static void Check(bool v,string message){if(!v)throw new Exception(message);}
   /// <summary>
   /// Pixel size scales by dpi/96 and rounds up; for example, a width of 100 at 203 dpi gives
   /// ceil(211.46) = 212 pixels.
   /// </summary>
   static void Render(Visual w,double width,double height,string path,double dpi=96)
   {
      var bmp=new RenderTargetBitmap((int)System.Math.Ceiling(width*dpi/96),(int)System.Math.Ceiling(height*dpi/96),
         dpi,dpi,PixelFormats.Pbgra32);
      bmp.Render(w);
      var encoder=new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bmp));
      using var f=File.Create(path);
      encoder.Save(f);
   }
   public static void Run(System.Action<string,System.Action> test,string folder)
   {
      // A random file name keeps each run's database separate inside the output folder.
      using var store=Bravivia.Core.Store.Create(Path.Combine(folder,Guid.NewGuid()+".db"),"Label reports","USD",
         "admin","TestPassword123");
      store.Login("admin","TestPassword123");store.OpenShift(0);
      var code=store.SuggestProductBarcode();
      // The first product gets the store-suggested barcode, which the final test expects to decode
      // from the printed label.
      long id=store.SaveProduct(0,"قهوة عربية Coffee",code,"Drinks","piece",500,0m,true,"stock"),
         other=store.SaveProduct(0,"Rice","RICE","Food","kg",200,0m,true,"stock");
      // Buying 10 and selling 2 of each product gives the report tests both sales and purchase
      // rows.
      store.PostDocument("purchase",new[]{new CartLine(id,10,200),new CartLine(other,10,100)},
         new[]{new Payment("cash",30m,"USD")},null,0,null,"",null,null,1);
      store.PostDocument("sale",new[]{new CartLine(id,2),new CartLine(other,2)},
         new[]{new Payment("cash",14m,"USD")},null,0,null,"",null,null,1);
      // The current language is saved so the finally block can restore it after tests switch
      // between Arabic and English.
      var language=L.Language;
      // The window is placed far off screen and kept out of the taskbar, so it can be shown and
      // laid out without appearing to the user.
      var main=new MainWindow(store){Width=1200,Height=800,WindowState=WindowState.Normal,
         WindowStartupLocation=WindowStartupLocation.Manual,Left=-20000,Top=-20000,ShowInTaskbar=false};
      main.Show();Pump(main);
      try
      {
         foreach(var lang in new[]{"ar","en"})
         {
            L.SetLanguage(lang,persist:false);
            test("Barcode form and label preview fit compact "+lang,()=>
            {
               var form=main.ProductForm(null,"stock",null);
               form.Left=-20000;form.Top=-20000;form.ShowInTaskbar=false;form.Show();Pump(form);
               try
               {
                  // The checkbox is matched by the text for the current language, so this check
                  // depends on both language variants.
                  Check(!Children(form).OfType<CheckBox>().Any(c=>
                     (c.Content?.ToString()?.Contains(L.IsEnglish?"after saving":"بعد الحفظ"))==true),
                     "Print-after-save remains in product form");
                  Find<Button>(form,"GenerateProductBarcode").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                  // Clicking the generate button must fill the barcode field with exactly 16
                  // characters.
                  Check(((TextBox)form.FieldControl("barcode")).Text.Length==16,"Generated field missing");
               }
               finally{form.Close();}
               var win=new BarcodeLabelWindow(main,store,id)
               {
                  Width=640,Height=480,Left=-20000,Top=-20000,ShowInTaskbar=false,
                  WindowStartupLocation=WindowStartupLocation.Manual
               };
               win.Show();Pump(win);
               try
               {
                  var print=Find<Button>(win,"PrintBarcodeLabels");
                  // The button's bounds in window coordinates must lie within 0 and the window's
                  // actual height, so a 640x480 window still shows the print button in full.
                  var printBounds=print.TransformToAncestor(win).TransformBounds(new Rect(print.RenderSize));
                  Check(print.IsEnabled&&printBounds.Bottom<=win.ActualHeight&&printBounds.Top>=0,"Print action clipped");
                  Render(win,win.ActualWidth,win.ActualHeight,Path.Combine(folder,"labels-"+lang+"-640.png"));
               }
               finally{win.Close();}
            });
            test("Right-click barcode action selects the clicked saved product "+lang,()=>
            {
               // Restores the larger size, because the category test shrinks the shared window to
               // 640x480.
               main.Width=1200;main.Height=800;main.Products();Pump(main);var grid=Find<DataGrid>(main,"ProductList");
               // The first product is selected first, so the right-click on the other row has to
               // move the selection.
               grid.SelectedItem=grid.Items.Cast<DataRowView>().Single(r=>(long)r["الرقم"]==id);
               var row=grid.Items.Cast<DataRowView>().Single(r=>(long)r["الرقم"]==other);
               // Scrolling and pumping make sure the row container exists, because
               // ContainerFromItem returns null for rows the grid has not generated.
               grid.ScrollIntoView(row);Pump(main);
               ((DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(row)).RaiseEvent(new MouseButtonEventArgs(
                  Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Right){RoutedEvent=Mouse.PreviewMouseDownEvent});
               // A preview mouse-down with the right button is raised directly on the row, and
               // selection must move to the clicked product.
               Check(Ui.Selected(grid,"الرقم")==other,"Right click kept the previous selection");
               KeyboardActions.Open(grid);Pump(main);
               var item=grid.ContextMenu.Items.OfType<MenuItem>().Single(m=>m.Header?.ToString()==
                  (L.IsEnglish?"Print barcode":"طباعة الباركود"));
               grid.ContextMenu.IsOpen=false;
               bool correct=false;
               // The check is queued at idle priority before the menu click. It runs after the
               // click has opened the label window, records whether the barcode combo shows the
               // clicked product's "RICE", and closes the window. The assertion then reads the
               // captured flag.
               main.Dispatcher.BeginInvoke(new System.Action(()=>
               {
                  var win=Application.Current.Windows.OfType<BarcodeLabelWindow>().Single();
                  try{correct=Find<ComboBox>(win,"LabelBarcode").SelectedItem?.ToString()=="RICE";}finally{win.Close();}
               }),DispatcherPriority.ApplicationIdle);
               item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
               Check(correct,"Barcode menu opened a different product");
            });
            test("Category filtering, grouping and totals show sales and purchases "+lang,()=>
            {
               main.Width=800;main.Height=600;main.InvoiceItems("sale");Pump(main);
               // Only the first product is in this category, so the filtered grid must hold
               // exactly one row.
               Find<ComboBox>(main,"InvoiceItemsCategory").SelectedValue="Drinks";Pump(main);
               var grid=Find<DataGrid>(main,"InvoiceItemsGrid");
               Check(grid.Items.Count==1,"Category filter failed");
               var grouped=Find<CheckBox>(main,"InvoiceItemsGrouped");
               // Setting IsChecked in code does not raise Click, so the event is raised by hand to
               // trigger the grouping handler.
               grouped.IsChecked=true;grouped.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Pump(main);
               // The grid is looked up again so the checks read whichever grid instance is in the
               // tree after grouping.
               grid=Find<DataGrid>(main,"InvoiceItemsGrid");
               var table=((DataView)grid.ItemsSource).Table;
               Check(table.Columns.Contains("عدد الحركات")&&!table.Columns.Contains("الكمية")&&grid.Items.Count==1,
                  "Grouping failed");
               // A grouped summary row has no single invoice behind it, so the open-invoice button
               // must be disabled.
               Check(!Find<Button>(main,"OpenItemInvoice").IsEnabled,"Summary opens a fake invoice");
               main.Width=640;main.Height=480;Pump(main);
               Check(grid.ActualHeight>=100,"Category report grid too cramped");
               Render(main,main.ActualWidth,main.ActualHeight,Path.Combine(folder,"categories-"+lang+"-640.png"));
               main.InvoiceItems("purchase");Pump(main);
               var purchaseTable=((DataView)Find<DataGrid>(main,"InvoiceItemsGrid").ItemsSource).Table;
               // The purchase view must not carry the profit column that the sale view can have.
               Check(!purchaseTable.Columns.Contains("مجمل الربح"),"Purchase profit exposed");
            });
         }
         test("WPF label output preserves exact pages and renders a decodable barcode",()=>
         {
            // The 3 in the options is the copy count that the document's page count is checked
            // against, and 203 matches the dpi used to render below.
            var plan=store.ProductBarcodeLabel(id,null,new BarcodeLabelOptions(50,30,203,3,true,true,1.5m));
            File.WriteAllText(Path.Combine(folder,"label-plan.json"),JsonSerializer.Serialize(plan,
               new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            Check(BarcodeLabelWindow.Document(plan).Pages.Count==3,"Copy count changed");
            var page=BarcodeLabelWindow.Draw(plan);page.Measure(new Size(page.Width,page.Height));
            page.Arrange(new Rect(0,0,page.Width,page.Height));page.UpdateLayout();
            const int dpi=203;
            int pixelWidth=(int)System.Math.Ceiling(page.Width*dpi/96),
               pixelHeight=(int)System.Math.Ceiling(page.Height*dpi/96);
            var bitmap=new RenderTargetBitmap(pixelWidth,pixelHeight,dpi,dpi,PixelFormats.Pbgra32);
            bitmap.Render(page);
            // Pbgra32 uses 4 bytes per pixel, so the stride is the width times 4 and the buffer is
            // read as BGRA32 for decoding.
            byte[] pixels=new byte[pixelWidth*pixelHeight*4];
            bitmap.CopyPixels(pixels,pixelWidth*4,0);
            // The decoder only looks for CODE_128, with TryHarder on, so any other symbology on
            // the page would not satisfy the check.
            var rendered=new BarcodeReaderGeneric
            {
               Options=new DecodingOptions{PossibleFormats=new List<BarcodeFormat>{BarcodeFormat.CODE_128},
                  TryHarder=true}
            }.Decode(pixels,pixelWidth,pixelHeight,RGBLuminanceSource.BitmapFormat.BGRA32);
            Check(rendered?.Text==code,"Rendered barcode does not scan");
            Render(page,page.Width,page.Height,Path.Combine(folder,"printed-label.png"),dpi);
         });
      }
      finally{main.FinishSmoke();L.SetLanguage(language,persist:false);}
   }
}
