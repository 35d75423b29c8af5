namespace CalriVan
{
	/// <summary>
	/// Members are declared in the order A, G, T, C, which is not the alphabetical A, C, G, T.
	/// </summary>
	public enum Nucleotide
	{
		Adenine = 0,
		Guanine,
		Thymine,
		Cytosine,
	}

	/// <summary>
	/// Writer.WriteNPMF treats only None as a residue position; every other value is written as a
	/// gap.
	/// </summary>
	public enum GapType
	{
		None = 0,
		Open,
		Continue,
		End
	}

	public enum NucleicAcidEnd
	{
		FivePrime = 0,
		ThreePrime,
	}

	public enum MutationType
	{
		Substitution = 0,
		Insertion,
		Deletion,
	}

	public enum SubstitutionType
	{
		Identity = 0, // nucleotide not substituted
		Transition,
		TransversionToComplement, // substitution to complementary nucleotide
		TransversionToNonComplement
	}

	/// <summary>
	/// The type of monomers that we are working with. 
	/// </summary>
	public enum MonomerType
	{
		PureNucleotide = 0,
		DegenerateNucleotide,
		PureAminoAcid,
		NucleotideProbabilityMassFunction,
		NucleotideProbabilityMassFunctionWithGap,
		Letter
	}

	/// <summary>
	/// The type of file we are trying to handle.
	/// </summary>
	public enum SequenceFileFormat
	{
		FASTA = 0,
		FASTQ,
		NPMF,
		Other
	}

	/// <summary>
	/// State of the Fastq parser
	/// </summary>
	public enum FastqReaderState
	{
		Start = 0,
		ReadingSeq,
		ReadingQScore,
		Waiting
	}
}
