/*
 * Carries the data of a document-signing exchange: a request holding a document, its company, the
 * email subject and body, and a list of signers, each with a page plus a signature box position
 * and size; and a result describing a signed document, whose provider status text is turned into a
 * signing state. Every request and signer field except the signer list carries Required.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

/**  
 * @file ABHSign.cs 
 * @brief Parámetros necesarios para ABHSign
 */

namespace ApiObjects
{
    public class ABHSignParams
    {
        [Required]
        public string IdSignObjetoDocumento;
        [Required]
        public string Objeto;
        [Required]
        public int IdDocObjeto;
        [Required]
        public string NombreDocumento;
        [Required]
        public string ContenidoDocumento;
        [Required]
        public string Empresa;
        [Required]
        public string EmailAsunto;
        [Required]
        public string EmailCuerpo;
        /// <summary>
        /// Having no Required attribute, this list is the one request field that may be left null
        /// or empty.
        /// </summary>
        public List<ABHSignFirmantes> Firmantes;
    }

    public class ABHSignFirmantes
    {
        [Required]
        public string NombreFirmante;
        [Required]
        public string NumeroTelefono;
        [Required]
        public string Email;
        [Required]
        public string Pagina;
        [Required]
        public int PosicionX;
        [Required]
        public int PosicionY;
        [Required]
        public int SizeX;
        [Required]
        public int SizeY;
    }

    public class ABHSignSignResult
    {
        public string IdDocumento;
        public string NombreDocumento;
        public string TenantId;
        public DateTime FechaFirma;
        public string ProveedorFirmaId;
        public string Status;
        /// <summary>
        /// Derived on each read from Status compared in lowercase: "ready", "unsigned" and any
        /// unknown text such as "pending" give Preparado, "SIGNED" gives Firmado, and "rejected"
        /// gives Rechazado. Status must be non-null before this is read, since ToLower is called on
        /// it.
        /// </summary>
        public ABHSign.ABHSignEstados IdSignEstado
        {
            get
            {
                switch(Status.ToLower())
                {
                    case "ready":
                        return ABHSign.ABHSignEstados.Preparado;
                    case "unsigned":
                        return ABHSign.ABHSignEstados.Preparado;
                    case "signed":
                        return ABHSign.ABHSignEstados.Firmado;
                    case "rejected":
                        return ABHSign.ABHSignEstados.Rechazado;
                    default:
                        return ABHSign.ABHSignEstados.Preparado;
                }
            }
        }
        public string Content;
        public string EvidenceContent;
        public int? IdGestDoc;
    }
}
