// The one short example: a caller's program that profiles an EF context against the SQL Server
// stand-in and lists the frames that the profiler wrote.
using System;
using System.Configuration;
using System.Data.EntityClient;
using System.Data.Objects;
using System.IO;
using System.Linq;

using DalsaLio;

namespace Example
{
    /// <summary>
    /// A customer of the example's model.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The example's context: Shop.csdl, Shop.ssdl and Shop.msl.
    /// </summary>
    public class ShopEntities : ObjectContext
    {
        public ShopEntities(EntityConnection connection)
            : base(connection, "ShopEntities")
        {
            Customers = CreateObjectSet<Customer>();
        }

        public ObjectSet<Customer> Customers { get; private set; }
    }

    /// <summary>
    /// Creates and fills dbo.Customers, queries it, and prints the files written.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string outputFolder = args.Length > 0 ? args[0] : "frames";
            EntityResources.EntityResources.Register();
            using (ShopEntities context = new ShopEntities(EFProfiler.GetConnection(true, ConfigurationManager.ConnectionStrings["ShopEntities"].ConnectionString)))
            {
                EFProfiler profiler = new EFProfiler(context, outputFolder, null, ExecutionPlanMode.Actual, false);
                profiler.AfterSerializing += delegate(QueryInformation query) { Console.WriteLine("frame " + query.Seq + ": " + query.SQLQuery.Value); };
                profiler.LogError += delegate(object sender, EventArgs e) { Console.WriteLine("profiler error: " + ((ErrorEventArgs)e).GetException().Message); };

                context.ExecuteStoreCommand("CREATE TABLE dbo.Customers (Id int PRIMARY KEY, Name nvarchar(50))");
                string[] names = { "Ann", "Bob", "Cid" };
                for (int i = 0; i < names.Length; i++)
                    context.ExecuteStoreCommand("INSERT INTO dbo.Customers (Id, Name) VALUES ({0}, {1})", i + 1, names[i]);

                profiler.AddCustomProfilerData("listing customers after the first", true);
                int firstId = 1;
                foreach (Customer customer in context.Customers.Where(c => c.Id > firstId))
                    Console.WriteLine("customer " + customer.Id + ": " + customer.Name);
                profiler.Dispose();
            }
            foreach (string file in Directory.GetFiles(outputFolder))
                Console.WriteLine(file);
        }
    }
}
