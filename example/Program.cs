// Signs each file given after the host, in turn, and prints its name, GetSign's return code and retStr.
using System;
using System.IO;
using com.bratanix;

cTAXCLIENT client = new cTAXCLIENT();
client.IP        = args[0];
client.StationID = 1;

for (int i = 1; i < args.Length; i++)
{
	client.RequestID = i;
	int ret = client.GetSign(File.ReadAllText(args[i]));
	Console.WriteLine(args[i] + " " + ret + " " + client.retStr);
}
