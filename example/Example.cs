/*
 * Does a COM client's part: creates TelvonorPcPosCom, configures it, sends one transaction and
 * prints the JSON.
 * Usage: Example lan HOST PORT [TIMEOUTMS] [async] [field=value ...]
 *        Example serial PORTNAME [BAUD] [async] [field=value ...]
 * Fields: processCode amount currency terminalId rrn transactionStep tag invoiceNumber signCode
 *         cancel kalaBarg faraTrace faraCreditAmount.
 */
using System;
using System.Collections.Generic;
using TelvonorPcPosCom;

public static class Example
{
    /// <summary>
    /// Returns 2 for a bad mode or too few arguments, 1 when configuration rejects its values, and
    /// 0 after the transaction's JSON is printed.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "lan" && args[0] != "serial"))
        {
            Console.Error.WriteLine("Usage: Example lan HOST PORT [TIMEOUTMS] | serial PORTNAME [BAUD], then [async] [field=value ...]");
            return 2;
        }
        // Bare integers fill the positions in order: PORT then TIMEOUTMS for lan, and BAUD for
        // serial. A missing one is passed as 0. The configure calls treat 0 as the default for the
        // timeout and the baud rate, but reject it as a LAN port.
        var numbers = new List<int>();
        // Field names match regardless of case, and a repeated field keeps its last value.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool useAsync = false;
        for (int i = 2; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            // An argument counts as a field only with a name before the '='. Anything else that is
            // not "async" goes to int.Parse, which throws on non-numeric text.
            if (eq > 0) fields[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            else if (args[i] == "async") useAsync = true;
            else numbers.Add(int.Parse(args[i]));
        }
        string F(string name) => fields.TryGetValue(name, out string value) ? value : "";

        ITelvonorPcPosCom pos = new TelvonorPcPosCom.TelvonorPcPosCom();
        try
        {
            if (args[0] == "lan") pos.ConfigureLan(args[1], numbers.Count > 0 ? numbers[0] : 0, numbers.Count > 1 ? numbers[1] : 0);
            else pos.ConfigureSerial(args[1], numbers.Count > 0 ? numbers[0] : 0);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine("Configure failed: " + ex.Message);
            return 1;
        }
        Console.WriteLine("Connection: " + pos.ConnectionDescription);

        string[] v = { F("processCode"), F("amount"), F("currency"), F("terminalId"), F("rrn"), F("transactionStep"), F("tag"),
            F("invoiceNumber"), F("signCode"), F("cancel"), F("kalaBarg"), F("faraTrace"), F("faraCreditAmount") };
        Console.WriteLine(useAsync
            ? pos.SendTransactionAsync(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12])
            : pos.SendTransaction(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12]));
        return 0;
    }
}
