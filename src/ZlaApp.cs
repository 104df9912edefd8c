/*
 * The add-in's name, under which Scheduler keeps its NLog memory target and Importer logs, and the
 * registration through which the host shows TestWorker's actions on tasks.
 */
using Soneta.Business;

[assembly: Worker(typeof(DorbeNor.Enova.ImportZLA.TestWorker), typeof(Soneta.Business.Db.Task))]

namespace DorbeNor.Enova.ImportZLA
{
    public static class ZlaApp
    {
    }
}
