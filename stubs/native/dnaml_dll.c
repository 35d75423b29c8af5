/*
 * libdnaml.dll.so: stands in for the program's build of PHYLIP dnaml as a library, "dnaml.dll"
 * (run_dnaml in CalriVan/src/DNAMLWrapper.cs). The work is done by Debian's dnaml through
 * nd_run.
 */
#include "nd_common.h"

#include <string.h>

/*
 * Runs dnaml on PHYLIP text; the tree goes into out_tree and dnaml's outfile (or, on failure, its
 * screen output) into outfile. 0 success; 1 bad input; 2 dnaml failed; 3 a buffer is too small.
 * Text that does not fit is never cut: the buffer is left empty.
 */
ND_EXPORT int run_dnaml(const char *options, const char *weights, const char *categories,
                        const char *input, char *out_tree, int tree_len, char *outfile,
                        int outfile_len)
{
    nd_aln a = {0};
    nd_result r = {0};
    const char *text;
    int rc;
    if (!input || nd_aln_parse(input, &a))
    {
        nd_aln_free(&a);
        return ND_BAD_INPUT;
    }
    rc = nd_run(options, weights, categories, NULL, 0, &a, out_tree, &r);
    text = rc == ND_OK ? r.outfile : r.console;
    if (outfile && outfile_len > 0)
    {
        outfile[0] = 0;
        if (text && (int)strlen(text) < outfile_len)
        {
            strcpy(outfile, text);
        }
        else if (text && rc == ND_OK)
        {
            rc = ND_TOO_SMALL;
        }
    }
    if (rc == ND_OK)
    {
        if ((int)strlen(r.newick) < tree_len)
        {
            strcpy(out_tree, r.newick);
        }
        else
        {
            rc = ND_TOO_SMALL;
        }
    }
    nd_result_free(&r);
    nd_aln_free(&a);
    return rc;
}
