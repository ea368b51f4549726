/*
 * Runs the upload client when no management system is configured. Its handlers send uploads made
 * only of empty collections and nulls, and no database is touched, so the client's commands still
 * run with nothing to report.
 */
namespace Valdavik {
  using System;

  public static class NoSystemClient {
    public static int Main(string[] args) {
      HttpConnection.SetUserAgentCms("NO MANAGEMENT SYSTEM", NoSystemLoader.Version);
      UploadClient client = new UploadClient {options = GetOptions()};
      client.ManagementSystemSetup += Setup;
      client.DisplayStatus += DisplayStatus;
      client.InitialUpload += InitialUpload;
      client.HourlyUpload += HourlyUpload;
      client.DailyUpload += DailyUpload;
      return client.RunCommand(args);
    }

    public static Options GetOptions() {
      var options = new Options();
      // A null source name stands for no management system; NoSystemLoader.Source returns null as
      // well.
      options.source.name = null;
      return options;
    }
    
    static void Setup(object sender, EventArgs e) {
    }
    
    static void DisplayStatus(object sender, EventArgs e) {
      Console.WriteLine();
      Console.WriteLine("No management system has been configured to integrate with the Upload Client.");
    }
    
    static void InitialUpload(object sender, UploadEventArgs args) {
      UploadClient client = (UploadClient)sender;
      DateTime now = args.Now;
      Logger.Log("Performing initial upload, past 0 days");
      // Sends an empty transaction array, empty appointments and an empty location list, with null
      // for the other arguments.
      client.Upload(now,
                    new Transaction[0],
                    new Appointments(),
                    null,
                    null,
                    new Location[0],
                    null,
                    null,
                    null);
    }

    static void HourlyUpload(object sender, UploadEventArgs args) {
      UploadClient client = (UploadClient) sender;
      Logger.Log("Uploading all changes between {0} and {1}", args.Since, args.Now);
      // Unlike the initial upload, this one sends empty Customers and a null location list
      // alongside the empty transactions and appointments.
      client.Upload(args.Now,
                    new Transaction[0],
                    new Appointments(),
                    null,
                    new Customers(),
                    null,
                    null,
                    null,
                    null);
    }

    static void DailyUpload(object sender, UploadEventArgs args) {
      UploadClient client = (UploadClient) sender;
      DateTime now = args.Now;
      // The daily upload carries only an empty location list; every other data argument is null.
      client.Upload(now, null, null, null, null, new Location[0], null, null, null);
    }
  }
}
