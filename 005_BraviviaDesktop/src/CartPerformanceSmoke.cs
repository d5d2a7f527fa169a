/*
 * Measures how many store queries the POS cart issues per add, and checks that cart adds see
 * changes made through a second connection. Each language gets a fresh database with 100 service
 * products and one stock product holding 2 units, plus its own off-screen main window. Query
 * counts and timings for the 1st, 20th and 100th adds are collected across both languages and
 * written to a JSON file at the end.
 */
using Bravivia.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bravivia.Desktop;

/// <summary>Windowed, isolated smoke for POS cart aggregation; no production secrets or resources.</summary>
static class CartPerformanceSmoke
{
   static IEnumerable<DependencyObject> Children(DependencyObject root)
   {
      yield return root;
      for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
         foreach(var child in Children(VisualTreeHelper.GetChild(root,i))) yield return child;
   }
   static T Find<T>(DependencyObject root,string id)where T:DependencyObject
      =>Children(root).OfType<T>().Single(c=>AutomationProperties.GetAutomationId(c)==id);
   internal static void Run(System.Action<string,System.Action> check,string folder)
   {
      var samples=new List<object>();
      foreach(var language in new[]{"ar","en"})
      {
         L.SetLanguage(language,persist:false);
         var store=Store.Create(Path.Combine(folder,"cart-performance-"+language+"-"+Guid.NewGuid()+".db"),
            "Cart fixture","USD","admin","CartFixture123");
         try
         {
            // Negative stock starts allowed; the second check turns it off through another
            // connection to test that the limit is enforced.
            store.Login("admin","CartFixture123");store.SetAllowNegativeStock(true);
            store.OpenShift(0);
            var ids=Enumerable.Range(0,100).Select(i=>store.SaveProduct(0,"Item "+i,"CART-"+i,"Demo","piece",
               100+i,0m,true,"service")).ToArray();
            long stock=store.SaveProduct(0,"Fresh stock","CART-STOCK","","piece",100,0m,true,"stock");
            store.AdjustStock(stock,2,20,"Opening",true);
            var main=new MainWindow(store)
            {
               Width=1024,Height=600,WindowState=WindowState.Normal,WindowStartupLocation=WindowStartupLocation.Manual,
               Left=-20000,Top=-20000,ShowInTaskbar=false
            };
            main.Show();
            try
            {
               // Waits until the dispatcher reaches idle priority so cart updates have been
               // applied before the grid is read.
               void Pump(){main.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);main.UpdateLayout();}
               main.Pos();Pump();
               check(language+": POS add queries stay bounded at 1, 20 and 100 distinct cart rows",()=>
               {
                  long? first=null;
                  for(int i=0;i<ids.Length;i++)
                  {
                     // Only the queries and time spent inside AddCart are counted; pumping happens
                     // after the stopwatch stops.
                     long before=store.QueryCount;var sw=Stopwatch.StartNew();
                     main.AddCart(ids[i],false);sw.Stop();long queries=store.QueryCount-before;Pump();
                     first??=queries;
                     if(queries!=first.Value||queries>60)
                        throw new Exception($"Cart add queries grow: first={first},line{i+1}={queries}");
                     if(i is 0 or 19 or 99) samples.Add(new{language,line=i+1,queries,milliseconds=sw.Elapsed.TotalMilliseconds});
                  }
                  var grid=Find<DataGrid>(main,"Cart");
                  // After 100 distinct adds the grid must hold 100 rows, with the last added
                  // product selected.
                  if(grid.Items.Count!=100||grid.SelectedItem is not CartRow selected||selected.Id!=ids[^1])
                     throw new Exception("Cart rows or selection lost");
               });
               check(language+": adding a row refreshes existing prices and enforces current stock",()=>
               {
                  using var concurrent=Store.Open(store.Path);concurrent.Login("admin","CartFixture123");
                  // The test expects this price change, made on a separate connection, to appear
                  // as 4.32 on the existing cart row once another row is added.
                  concurrent.SetListPrice(ids[0],"piece",1,432);
                  main.AddCart(stock,false);Pump();
                  var grid=Find<DataGrid>(main,"Cart");
                  if(grid.Items.Cast<CartRow>().Single(r=>r.Id==ids[0]).PriceValue!=4.32m)
                     throw new Exception("Existing price did not refresh");
                  concurrent.SetAllowNegativeStock(false);
                  // The other connection drains the 2 units and forbids negative stock, so a fresh
                  // stock check must reject the next add.
                  concurrent.AdjustStock(stock,-2,0,"Other till",false);
                  // The inner throw is not a BusinessException, so the test fails unless AddCart
                  // rejects the add first.
                  try{main.AddCart(stock,false);throw new Exception("Depleted stock was cached");}
                  catch(BusinessException){}
                  if(grid.Items.Cast<CartRow>().Single(r=>r.Id==stock).Quantity!=1)
                     throw new Exception("Rejected addition changed quantity");
               });
            }
            finally{main.FinishSmoke();}
         }
         finally{store?.Dispose();}
      }
      // The language is left at Arabic after the loop, whatever it was before.
      L.SetLanguage("ar",persist:false);
      File.WriteAllText(Path.Combine(folder,"cart-performance.json"),JsonSerializer.Serialize(samples,
         new JsonSerializerOptions{WriteIndented=true}));
   }
}
