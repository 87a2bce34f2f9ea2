/*
 * Holds the parts of a paged query request; only From is marked [Required].
 */
using System.ComponentModel.DataAnnotations;

namespace ApiObjects
{
    public class DatosPaginadosParams
    { 
        public string? Select;

        [Required]
        public string? From;

        public string? Where;

        public string? OrderBy;

        public int? PaginationSize;
    }
}
