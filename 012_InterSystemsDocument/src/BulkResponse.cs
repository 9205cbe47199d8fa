/*
 * Holds the result of one batch operation as two queues, document ids and error strings, filled
 * from a server response list. The constructors either take a single id/error pair or read a run
 * of positions from the list. When ids are generated, the list alternates id then error for each
 * document; otherwise it holds one error per document. GetIds and GetErrors return the queues as
 * new lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using InterSystems.Data.IRISClient.ADO;

namespace InterSystems.Document
{
    /// <summary>The result of a bulk document operation in a batch, one for each operation.</summary>
    public class BulkResponse
    {
        private ConcurrentQueue<string> errors;
        private ConcurrentQueue<string> ids;

        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(errors), nameof(ids))]
        private void init()
        {
            this.ids = new ConcurrentQueue<string>();
            this.errors = new ConcurrentQueue<string>();
        }

        internal BulkResponse()
        {
            init();
        }

        /// <summary>
        /// A null argument is skipped, so the response may hold no id or no error.
        /// </summary>
        internal BulkResponse(string id, string error)
        {
            init();
            if (id != null)
            {
                ids.Enqueue(id);
            }
            if (error != null)
            {
                errors.Enqueue(error);
            }
        }

        /// <summary>
        /// With generatedIds, item i reads its id at start+2i and its error at start+2i+1. For
        /// example, start 3 and items 2 read ids at 3 and 5 and errors at 4 and 6. Otherwise errors
        /// are read from start through start+items-1.
        /// </summary>
        internal BulkResponse(IRISList list, int items, bool generatedIds, int start = 1)
        {
            init();
            if (generatedIds)
            {
                for (int i = 0; i < items; i++)
                {
                    ids.Enqueue(list.GetString(start + 2 * i));
                    errors.Enqueue(list.GetString(start + 2 * i + 1));
                }
            }
            else
            {
                for (int i = 0; i < items; i++)
                {
                    errors.Enqueue(list.GetString(start + i));
                }
            }
        }

        /// <summary>
        /// Position 1 holds the count here, and entries begin at position 2. When items is 0, the
        /// count comes from position 1, and a null count returns bir unchanged.
        /// </summary>
        internal static BulkResponse addToBulkResponse(BulkResponse bir, IRISList list, int items, bool generatedIds)
        {
            if (items == 0)
            {
                int? tmp = list.GetInt32(1);
                if (tmp == null)
                {
                    return bir;
                }
                items = (int)tmp;
            }
            if (generatedIds)
            {
                for (int i = 1; i <= items; i++)
                {
                    bir.ids.Enqueue(list.GetString(2 * i));
                    bir.errors.Enqueue(list.GetString(2 * i + 1));
                }
            }
            else
            {
                for (int i = 1; i <= items; i++)
                {
                    bir.errors.Enqueue(list.GetString(i + 1));
                }
            }
            return bir;
        }

        /// <summary>
        /// Only ids are added, one per position from start, so errors stay empty.
        /// </summary>
        internal void AddIdsToResponse(IRISList list, int items, int start = 1)
        {
            for (int i = 0; i < items; i++)
            {
                ids.Enqueue(list.GetString(start + i));
            }
        }

        /// <summary>Get the ids of the documents that were written.</summary>
        /// <returns>A list of document ids.</returns>
        public List<string> GetIds()
        {
            return ids.ToList();
        }

        /// <summary>Get the errors from insert/update/replace document operations.</summary>
        /// <returns>A list of error strings.</returns>
        public List<string> GetErrors()
        {
            return errors.ToList();
        }
    }
}
