/*
 * Sends standard input as one email through an SMTP host, taking sender, subject, relay and
 * recipients from the command line. main parses arguments, builds the message and sends it. Each
 * failure prints the error and exits through Usage with its own code: 1, 2 or 3.
 */
using System;
using System.Net;
using System.Net.Mail;

using System.Collections.Generic;

class Module1
{
  static int Main(string[] args)
  {
    return main(args);
  }

  internal static void Usage(int code)
  {
    Console.Error.WriteLine("usage: condor_mail [-f from] [-s subject] [-relay relayhost] recipient ...");
    System.Environment.Exit(code);
  }

  /// <summary>
  /// Tries CONDOR_MAIL_USER, then the process user name, then USER, skipping null or empty values.
  /// </summary>
  internal static string Username()
  {
    string that = null;
    that = System.Environment.GetEnvironmentVariable("CONDOR_MAIL_USER");
    if(that != null && that.Length > 0) {
      return that;
    }
    that = System.Environment.UserName;
    if(that != null && that.Length > 0) {
      return that;
    }
    that = System.Environment.GetEnvironmentVariable("USER");
    if(that != null && that.Length > 0) {
      return that;
    }
    return "unknown";
  }

  internal static string Body()
  {
    // Blocks until standard input closes.
    string body = Console.In.ReadToEnd();
    return body;
  }

  internal static int main(string[] args)
  {
    List<MailAddress> to = new List<MailAddress>();
    string subject = "";
    string from = Username() + "@" + Dns.GetHostName();
    string host = "127.0.0.1";
    try {
    for(int i = 0; i < args.Length; i++) {
      // A flag given last has no value, so args[i] throws and exits with code 1.
      if(0 == args[i].CompareTo("-s")) {
        i++;
        subject = args[i];
      } else if(0 == args[i].CompareTo("-f")) {
        i++;
        from = args[i];
      } else if(0 == args[i].CompareTo("-relay")) {
        i++;
        host = args[i];
      } else {
        // Any other argument is a recipient, and a malformed address also gives code 1.
        to.Add(new MailAddress(args[i]));
      }
    }
    }
    catch(Exception e) {
      Console.Error.WriteLine("error: " + e.Message);
      Usage(1);
    }

    if(0 == to.Count) {
      Console.Error.WriteLine("error: you must specify at least one recipient.");
      Usage(2);
    }

    SmtpClient mailClient = null;
    MailMessage message = null;
    try {
      mailClient = new SmtpClient(host);
      message = new MailMessage();
      // The sender address is only parsed here, so a bad -f value gives code 3.
      message.From = new MailAddress(from);
      message.Subject = subject;
      message.Body = Body();
      for(int i = 0; i < to.Count; i++) {
        message.To.Add(to[i]);
      }
      mailClient.Send(message);
    }
    catch(Exception e2) {
      Console.Error.WriteLine("error: " + e2.Message);
      Usage(3);
    }
    // Usage exits the process, so reaching here means the send succeeded.
    return 0;
  }
}
