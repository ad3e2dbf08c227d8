/*
 * Declares the COM-visible contract that KNmRprco implements: server address setup, login, and
 * remote calls that take untyped variants where the service contract expects object arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmRprcoBD
{
    [ComVisible(true)]
    [GuidAttribute("4F91551A-DF34-4C6A-92B8-293426124596")]
    public interface IKNmRprco
    {
        /// <summary>
        /// Call this before any other member, because it creates the channel that every other call
        /// goes through.
        /// </summary>
        void Set_Appserver(string host, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
