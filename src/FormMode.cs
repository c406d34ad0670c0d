/*
 * Enumerates two modes, one for a new connection and one for editing an existing connection.
 */
using System.Windows.Forms;

using TIAPI.IntegrationToolSDK;

namespace Tool
{
    public enum FormMode
    {
        NewConnection,
        EditConnection
    }
}
