// Stand-in for the Velocity SDServer, the host program that loads VelocityToEdge (it can't be had here): one short example
// that does the host's part. It creates VelocityToEdge, subscribes its eleven events (printing each event's fields on one
// line), starts listening, then reads commands:
//   batch <batch id>                      SubmitBatch
//   momentary <command> <controller id>   SendMomentaryCommand (9006 with a batch id aborts that batch)
//   loglevel <level>                      SetDebugLogLevel
//   stop                                  StopListening and Dispose
using System;
using System.Linq;

namespace SDServer
{
    internal static class Program
    {
        private static void Print(string strEvent, EventArgs e)
        {
            Console.WriteLine(strEvent + ": " + string.Join(" | ", e.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(e))));
        }

        private static void Main()
        {
            var objBridge = new VelocityToEdge.VelocityToEdge();
            objBridge.UnhandledExceptionsEvent += e => Print("UnhandledExceptions", e);
            objBridge.HandledExceptionsEvent += e => Print("HandledExceptions", e);
            objBridge.UserTransactionsEvent += e => Print("UserTransactions", e);
            objBridge.IdentificationTasksEvent += e => Print("IdentificationTasks", e);
            objBridge.AccessTasksEvent += e => Print("AccessTasks", e);
            objBridge.EventLoggerTasksEvent += e => Print("EventLoggerTasks", e);
            objBridge.MonitorTasksEvent += e => Print("MonitorTasks", e);
            objBridge.StartTaskEvent += e => Print("StartTask", e);
            objBridge.RS485TaskEvent += e => Print("RS485Task", e);
            objBridge.IOLinkerTasksEvent += e => Print("IOLinkerTasks", e);
            objBridge.MomentaryCommandsEvent += e => Print("MomentaryCommands", e);
            objBridge.StartListening();

            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                var arrWords = strLine.Split(' ');
                switch (arrWords[0])
                {
                    case "batch":
                        objBridge.SubmitBatch(arrWords[1]);
                        break;
                    case "momentary":
                        objBridge.SendMomentaryCommand(arrWords[1], arrWords[2]);
                        break;
                    case "loglevel":
                        objBridge.SetDebugLogLevel(arrWords[1]);
                        break;
                    case "stop":
                        objBridge.StopListening();
                        objBridge.Dispose();
                        return;
                }
            }
        }
    }
}
