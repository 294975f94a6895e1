/*
 * Declares part of partial class exchangemargin, a BLL.BllDisposable subclass, with an empty
 * constructor.
 */
using System.Net.NetworkInformation;
using Oracle.ManagedDataAccess.Client;
using System.Net.Sockets;
using System.Security.Policy;

namespace spanmargin
{
    public partial class exchangemargin : BLL.BllDisposable
    {
        /// <summary>
        /// Body adds no setup beyond the base class's implicitly called parameterless constructor.
        /// </summary>
        public exchangemargin()
        {

        }
    }
}
