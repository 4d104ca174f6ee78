using System.ServiceProcess;

namespace BelreNor
{
    /// <summary>Servizio Windows che tiene in vita l'agente nella sessione utente attiva.</summary>
    public class BelreNorWindowsService : ServiceBase
    {
        public BelreNorWindowsService()
        {
            ServiceName = BelreNorServiceManager.ServiceName;
        }
    }
}
