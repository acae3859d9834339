// Stand-in for the game client (client/bin/client.exe), which the launcher only starts: it appends
// one line naming its working folder to client.log in that folder, and exits.
using System;
using System.IO;

class Client
{
    static void Main()
    {
        File.AppendAllText("client.log", Environment.CurrentDirectory + Environment.NewLine);
    }
}
