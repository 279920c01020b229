// Plays an add-in's part for the registration library: add the product, show its state, build the
// registration request and ask the registration service for the key. Needs Windows (WPF).
// Usage: RegistrationExample.exe productId platformType platformVersion siteName userCount
using System;
using System.Threading;
using FenlaVio.Registration;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var added = Registration.Add(args[0], args[1], args[2], true);
        if (!added.Success)
        {
            Console.WriteLine("Add failed: " + added.Message);
            return;
        }

        Console.WriteLine("State: " + Registration.State(args[0]));
        Registration.Update(args[0], args[3], int.Parse(args[4]), added.Value.RegistrationXml);
        Console.WriteLine(added.Value.CreateRegistrationRequestXml("Example request"));

        var done = new ManualResetEvent(false);
        added.Value.GetRegistrationOnlineCompleted += (sender, e) =>
        {
            if (e.Error != null)
                Console.WriteLine("Registration failed: " + e.GetErrorMessage());
            else
                Console.WriteLine("State of the answer: " + added.Value.State(e.RegistrationXml));
            done.Set();
        };
        added.Value.GetRegistrationOnlineAsync("Example request", null);
        done.WaitOne();
    }
}
