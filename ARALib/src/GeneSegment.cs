using System;
using System.Collections.Generic;
using CalriVan;
using TBKMath;

namespace ARALib
{
/// <summary>
/// gene
/// </summary>
public class GeneSegment<U, T> : Polymer<U,T>, IGeneSegment where U : MonomerEncoder<T>, new()
{
/// <summary>
/// GeneName is the gene's name without the family
/// </summary>
    public string GeneName { get; set; }
/// <summary>
/// FamilyName is the gene's family name
/// </summary>
    public string FamilyName { get; set; }
/// <summary>
/// Allele is the allele number
/// </summary>
    public int Allele { get; set; }
    private string name;
/// <summary>
/// Name is the name populated from the reference gene segment file
/// </summary>
public string Name
{
    get { return name; }
    set { this.name = value; }
}

/// <summary>
/// UID is the unique identifier in the reference gene segment file
/// </summary>
public String UID;

/// <summary>
/// Length is the length of the gene sequence
/// </summary>
public int Length { get { return Seq.Length; } }
private int first;
private int last;
private int cys1CodonStart;
private int cys2CodonStart;
private int cdr1Start;
private int cdr2Start;
private int cdr3Start;
private int fr2Start;
private int fr3Start;
private int fr4Start;
private bool? isComplete5Prime;
private bool? isComplete3Prime;
private string functionality;
private int pExtensionLength;
private Boolean isPure;

/// <summary>
/// First index
/// </summary>
public int First
{
    get { return first; }
    set { first = value; }
}

/// <summary>
/// Last index
/// </summary>
public int Last
{
    get { return last; }
    set { last = value; }
}

/// <summary>
/// Cys1CodonStart is the index of the 1st cysteine in the alignment at the end of FR1.
/// </summary>
public int Cys1CodonStart
{
    get { return cys1CodonStart; }
    set { cys1CodonStart = value; }
}

/// <summary>
/// Cys2CodonStart is the index of the 2nd cysteine in the alignment at the beginning of FR3 (VH) or FR4 (VK, VL).
/// </summary>
public int Cys2CodonStart
{
    get { return cys2CodonStart; }
    set { cys2CodonStart = value; }
}

/// <summary>
/// CDR1Start is the index of the first position of CDR1.
/// </summary>
public int CDR1Start
{
    get { return cdr1Start; }
    set { cdr1Start = value; }
}

/// <summary>
/// CDR2Start is the index of the first position of CDR2.
/// </summary>
public int CDR2Start
{
    get { return cdr2Start; }
    set { cdr2Start = value; }
}

/// <summary>
/// CDR3Start is the index of the first position of CDR3.
/// </summary>
public int CDR3Start
{
    get { return cdr3Start; }
    set { cdr3Start = value; }
}

/// <summary>
/// FR2Start is the index of the first position of FR2.
/// </summary>
public int FR2Start
{
    get { return fr2Start; }
    set { fr2Start = value; }
}

/// <summary>
/// FR3Start is the index of the first position of FR3.
/// </summary>
public int FR3Start
{
    get { return fr3Start; }
    set { fr3Start = value; }
}

/// <summary>
/// FR4Start is the index of the first position of FR4.
/// </summary>
public int FR4Start
{
    get { return fr4Start; }
    set { fr4Start = value; }
}

/// <summary>
/// IsComplete5Prime is true if the sequence is of a complete gene segment, but unknown whether complete on 5 prime side.
/// </summary>
public bool? IsComplete5Prime
{
    get { return isComplete5Prime; }
    set { isComplete5Prime = value; }
}

/// <summary>
/// IsComplete3Prime is true if the sequence is of a complete gene segment, but unknown whether complete on 3 prime side.
/// </summary>
public bool? IsComplete3Prime
{
    get { return isComplete3Prime; }
    set { isComplete3Prime = value; }
}

/// <summary>
/// Functionality is F if the sequence is expressed.
/// </summary>
public String Functionality
{
    get { return functionality; }
    set { functionality = value; }
}

/// <summary>
/// P Extension Length
/// </summary>
public int PExtensionLength
{
    get { return pExtensionLength; }
    set { pExtensionLength = value; }
}

/// <summary>
/// Indicates whether the gene segment is already mutated.
/// </summary>
public bool IsPure
{
    get { return isPure; }
    set { isPure = value; }
}

/// <summary>
/// Default constructor.
/// </summary>
/// <param name="p">The polymer to use.</param>
/// <param name="markers">The markers to use.</param>
public GeneSegment(Polymer<U,T> p, char[] markers=null) : base(p.UID)
{
    Name = p.Name;
    UID = p.UID;
    Seq = p.Seq;
    Qual = p.Qual;
    TransferAnnotations(markers);
}

void TransferAnnotations(char[] markers)
{
    // A null or empty marker array leaves every annotation at its current value.
    if ((markers == null) || (markers.Length == 0))
    {
        return;
    }
    // Each region start is recorded only where the marker character changes, so a run of one
    // marker sets its start once, at the run's first index. For example, "111AAA22" gives
    // CDR1Start 3 and FR2Start 6.
    Char currentMarker = markers[0];
    // first becomes 0 only if the array opens with '1'; otherwise it is set at the first later
    // change to '1'.
    if (currentMarker == '1')
    {
        first = 0;
    }
    for (int i = 1; i < markers.Length; i++)
    {
        if (markers[i] != currentMarker)
        {
            // Markers not listed here are skipped and do not update currentMarker, so a later character that
            // matches one of them is still treated as a change.
            switch (markers[i])
            {
                case '1':
                    first = i;
                    currentMarker = markers[i];
                    break;
                case 'A':
                    CDR1Start = i;
                    currentMarker = markers[i];
                    break;
                case '2':
                    FR2Start = i;
                    currentMarker = markers[i];
                    break;
                case 'B':
                    CDR2Start = i;
                    currentMarker = markers[i];
                    break;
                case '3':
                    FR3Start = i;
                    currentMarker = markers[i];
                    break;
                case 'V':
                    CDR3Start = i;
                    currentMarker = markers[i];
                    break;
                case '4':
                    FR4Start = i;
                    currentMarker = markers[i];
                    break;
                // A change to 'U' ends the scan: last becomes the index just before it, and
                // markers after it are ignored.
                case 'U':
                    last = i - 1;
                    return;
            }
        }
    }
}

/// <summary>
/// ShiftAnnotations adds shift to the more important annotations, e.g., cys1, cys2, cdr3, etc.
/// </summary>
public static void ShiftAnnotations(GeneSegment <U,T> geneSegment, int shift)
{
    // Shifts the stored fields directly, so every index moves by the same amount and region order
    // is kept; Allele and names are left alone.
    geneSegment.first += shift;
    geneSegment.last += shift;
    geneSegment.cys1CodonStart += shift;
    geneSegment.cys2CodonStart += shift;
    geneSegment.cdr1Start += shift;
    geneSegment.cdr2Start += shift;
    geneSegment.cdr3Start += shift;
    geneSegment.fr2Start += shift;
    geneSegment.fr3Start += shift;
    geneSegment.fr4Start += shift;
}

/// <summary>
/// ShiftAnnotations adds shift to the more important annotations, e.g., cys1, cys2, cdr3, etc.
/// </summary>
public void ShiftAnnotations(int shift)
{
    ShiftAnnotations(this, shift);
}

/// <summary>
/// TransferAnnotations transfers markers to the given gene segment.
/// </summary>
public static void TransferAnnotations(GeneSegment<U,T> segment, GeneSegmentAnnotation annotations)
{
    // Copies cysteine and region indices as already converted to zero-based by FromString; first
    // and last are not set here.
    segment.cys1CodonStart = annotations.Cys1CodonStart;
    segment.cys2CodonStart = annotations.Cys2CodonStart;
    segment.cdr1Start = annotations.CDR1Start;
    segment.cdr2Start = annotations.CDR2Start;
    segment.cdr3Start = annotations.CDR3Start;
    segment.Name = annotations.Name;
    segment.FamilyName = annotations.FamilyName;
    segment.GeneName = annotations.GeneName;
    segment.Allele = annotations.Allele;
    segment.fr2Start = annotations.FR2Start;
    segment.fr3Start = annotations.FR3Start;
    segment.fr4Start = annotations.FR4Start;
    segment.isComplete3Prime = annotations.IsComplete3Prime;
    segment.isComplete5Prime = annotations.IsComplete5Prime;
    segment.isPure = annotations.IsPure;
}

/// <summary>
/// Gets region in gene segment from position.
/// </summary>
public static VRGRegion GetRegion(GeneSegment<U,T> gs, int position)
{
    // Checks the position against region starts in order FR1, CDR1, FR2, CDR2, FR3, CDR3, FR4;
    // this assumes the starts are ascending. Any position at or past FR4Start, or a region start
    // left at 0, shifts the result.
    if ((position < 0) || (position >= gs.Seq.Length))
    {
        return VRGRegion.Invalid;
    }
    else if (position < gs.cdr1Start)
    {
        return VRGRegion.FR1;
    }
    else if (position < gs.FR2Start)
    {
        return VRGRegion.CDR1;
    }
    else if (position < gs.cdr2Start)
    {
        return VRGRegion.FR2;
    }
    else if (position < gs.fr3Start)
    {
        return VRGRegion.CDR2;
    }
    else if (position < gs.cdr3Start)
    {
        return VRGRegion.FR3;
    }
    else if (position < gs.FR4Start)
    {
        return VRGRegion.CDR3;
    }
    else
    {
        return VRGRegion.FR4;
    }
}

/// <summary>
/// GetRegion returns the VRGregion for the given position.
/// </summary>
public VRGRegion GetRegion(int position)
{
    return GetRegion(this, position);
}

string IGeneSegment.UID { get => base.UID; set => base.UID = value; }
}

/// <summary>
/// GeneSegmentAnnotation represents the gene annotation for a sequence in the IMGT universin sequences file
/// </summary>
public class GeneSegmentAnnotation
{
/// <summary>
/// Species
/// </summary>
public string Species;
/// <summary>
/// Locus
/// </summary>
public string Locus;
/// <summary>
/// Segment (V, D, J, E)
/// </summary>
public string Segment;
/// <summary>
/// Name from IMGT
/// </summary>
public string Name;
/// <summary>
/// Family Name from IMGT
/// </summary>
public string FamilyName;
/// <summary>
/// Gene Name from IMGT
/// </summary>
public string GeneName;
/// <summary>
/// Allele from IMGT
/// </summary>
public int Allele;
/// <summary>
/// Functionality from IMGT
/// </summary>
public Boolean? Functionality;
/// <summary>
/// IsComplete5Prime from IMGT
/// </summary>
public Boolean? IsComplete5Prime;
/// <summary>
/// IsComplete3Prime from IMGT
/// </summary>
public Boolean? IsComplete3Prime;
/// <summary>
/// IsPure from IMGT
/// </summary>
public bool IsPure;
/// <summary>
/// Cys1CodonStart from IMGT
/// </summary>
public int Cys1CodonStart;
/// <summary>
/// Cys2CodonStart from IMGT
/// </summary>
public int Cys2CodonStart;
/// <summary>
/// CDR1Start from IMGT
/// </summary>
public int CDR1Start;
/// <summary>
/// FR2Start from IMGT
/// </summary>
public int FR2Start;
/// <summary>
/// CDR2Start from IMGT
/// </summary>
public int CDR2Start;
/// <summary>
/// FR3Start from IMGT
/// </summary>
public int FR3Start;
/// <summary>
/// CDR3Start from IMGT
/// </summary>
public int CDR3Start;
/// <summary>
/// FR4Start from IMGT
/// </summary>
public int FR4Start;

public static void ToString(Dictionary <String, GeneSegmentAnnotation> annotations)
{

}

/// <summary>
/// Makes a copy of this object.
/// </summary>
public GeneSegmentAnnotation Copy()
{
    return GeneSegmentAnnotation.Copy(this);
}

/// <summary>
/// Copies a gene segment annotation.
/// </summary>
public static GeneSegmentAnnotation Copy(GeneSegmentAnnotation annotation)
{

    return new GeneSegmentAnnotation
    {
        Allele = annotation.Allele,
        CDR1Start = annotation.CDR1Start,
        CDR2Start = annotation.CDR2Start,
        CDR3Start = annotation.CDR3Start,
        Cys1CodonStart = annotation.Cys1CodonStart,
        Cys2CodonStart = annotation.Cys2CodonStart,
        FamilyName = annotation.FamilyName,
        FR2Start = annotation.FR2Start,
        FR3Start = annotation.FR3Start,
        FR4Start = annotation.FR4Start,
        Functionality = annotation.Functionality,
        GeneName = annotation.GeneName,
        IsComplete3Prime = annotation.IsComplete3Prime,
        IsComplete5Prime = annotation.IsComplete5Prime,
        IsPure = annotation.IsPure,
        Locus = annotation.Locus,
        Name = annotation.Name,
        Segment = annotation.Segment,
        Species = annotation.Species
    };
}
/// <summary>
/// Reads a tab-delimited annotation table into a Dictionary of GeneSegmentAnnotation keyed by UID.
/// </summary>
public static Dictionary<String, GeneSegmentAnnotation> FromString(string annotationString)
{
    StringTable st = StringTable.FromString(annotationString, '\t');
    if (!st.ContainsColumn("UID"))
    {
        throw new Exception("The table must have a column labeled 'UID' containing the necessary identifiers.");

    }
    Dictionary<String, GeneSegmentAnnotation> dictionary = new Dictionary<String, GeneSegmentAnnotation>();
    for (int i = 0; i < st.NRows; i++)
    {

        GeneSegmentAnnotation annotation = new GeneSegmentAnnotation();

        if (st.ContainsColumn("Species"))
        {
            annotation.Species = st["Species", i];
        }
        if (st.ContainsColumn("Locus"))
        {
            annotation.Locus = st["Locus", i];
        }
        if (st.ContainsColumn("Segment"))
        {
            annotation.Segment = st["Segment", i];
        }
        if (st.ContainsColumn("Name"))
        {
            annotation.Name = st["Name", i];
        }
        if (st.ContainsColumn("FamilyName"))
        {
            annotation.FamilyName = st["FamilyName", i];
        }
        if (st.ContainsColumn("GeneName"))
        {
            annotation.GeneName = st["GeneName", i];
        }
        if (st.ContainsColumn("Allele"))
        {
            // Allele becomes -1 when the cell is not an integer, which keeps a missing value
            // distinct from a parsed 0.
            if (!Int32.TryParse(st["Allele", i], out annotation.Allele))
            {
                annotation.Allele = -1;
            }
        }
        if (st.ContainsColumn("Functionality"))
        {
                        // Only "F" counts as functional, "(F)", "[F]" and "UNKNOWN" become null,
                        // and any other value, an empty cell included, counts as non-functional.
                        if (st["Functionality", i] == "F")
            {
                annotation.Functionality = true;
            }
            else if ((st["Functionality", i] == "(F)") | (st["Functionality", i] == "[F]") | (st["Functionality", i] == "UNKNOWN"))
            {
                annotation.Functionality = null;
            }
            else
            {
                annotation.Functionality = false;
            }
        }
        if (st.ContainsColumn("IsComplete5Prime"))
        {
            if (st["IsComplete5Prime", i] == "TRUE")
            {
                annotation.IsComplete5Prime = true;
            }
            else if (st["IsComplete5Prime", i] == "FALSE")
            {
                annotation.IsComplete5Prime = false;
            }
            else
            {
                annotation.IsComplete5Prime = null;
            }
                    
        }
        if (st.ContainsColumn("IsComplete3Prime"))
        {
            if (st["IsComplete3Prime", i] == "TRUE")
            {
                annotation.IsComplete3Prime = true;
            }
            else if (st["IsComplete3Prime", i] == "FALSE")
            {
                annotation.IsComplete3Prime = false;
            }
            else
            {
                annotation.IsComplete3Prime = null;
            }
        }
        // A Purity value other than TRUE or FALSE leaves IsPure at false.
        if (st.ContainsColumn("Purity"))
        {
            if (st["Purity", i] == "TRUE")
            {
                annotation.IsPure = true;
            }
            else if (st["Purity", i] == "FALSE")
            {
                annotation.IsPure = false;
            }
        }
        if (st.ContainsColumn("Cys1CodonStart"))
        {
            // The file holds one-based positions and the decrement makes them zero-based; a cell
            // that fails to parse becomes 0 and then -1, so -1 marks a missing value.
            Int32.TryParse(st["Cys1CodonStart", i], out annotation.Cys1CodonStart);
            annotation.Cys1CodonStart--;
        }
        if (st.ContainsColumn("Cys2CodonStart"))
        {
            Int32.TryParse(st["Cys2CodonStart", i], out annotation.Cys2CodonStart);
            annotation.Cys2CodonStart--;
        }
        if (st.ContainsColumn("CDR1Start"))
        {
            Int32.TryParse(st["CDR1Start", i], out annotation.CDR1Start);
            annotation.CDR1Start--;
        }
        if (st.ContainsColumn("CDR2Start"))
        {
            Int32.TryParse(st["CDR2Start", i], out annotation.CDR2Start);
            annotation.CDR2Start--;
        }
        if (st.ContainsColumn("CDR3Start"))
        {
            Int32.TryParse(st["CDR3Start", i], out annotation.CDR3Start);
            annotation.CDR3Start--;
        }
        if (st.ContainsColumn("FR2Start"))
        {
            Int32.TryParse(st["FR2Start", i], out annotation.FR2Start);
            annotation.FR2Start--;
        }
        if (st.ContainsColumn("FR3Start"))
        {
            Int32.TryParse(st["FR3Start", i], out annotation.FR3Start);
            annotation.FR3Start--;
        }
        if (st.ContainsColumn("FR4Start"))
        {
            Int32.TryParse(st["FR4Start", i], out annotation.FR4Start);
            annotation.FR4Start--;
        }
            
        // Dictionary.Add throws on a repeated UID, so a table with duplicate identifiers fails to
        // load.
        dictionary.Add(st["UID",i], annotation);
    }
    return dictionary;
}
}
}
