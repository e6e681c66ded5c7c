using System.Linq;
using System.IO;

namespace SharpRSync
{
    /// <summary>
    /// A number of simple functions for using the library
    /// </summary>
    public class Interface
    {
        /// <summary>
        /// Generate a sigature from an input stream
        /// </summary>
        /// <param name="input">The input ("old") stream</param>
        /// <param name="output">The output stream for the signature</param>
        public static void GenerateSignature(Stream input, Stream output)
        {
            // The caller owns both streams, and neither is closed here.
            ChecksumFileWriter result = new ChecksumFileWriter(output);
            result.AddStream(input);
        }

        /// <summary>
        /// Generate a sigature from an input filename
        /// </summary>
        /// <param name="filename">The input filename ("old" file)</param>
        /// <param name="outputfile">The output filename to place the signature</param>
        public static void GenerateSignature(string filename, string outputfile)
        {
            if (File.Exists(outputfile))
                File.Delete(outputfile);

            // The input is opened before the output is created. A missing input throws after any
            // old output has already been deleted. A failure during generation leaves a partial
            // file behind.
            using (FileStream input = File.OpenRead(filename))
            using (FileStream output = File.Create(outputfile))
                GenerateSignature(input, output);
        }

        /// <summary>
        /// Generate a delta from an input filename 
        /// </summary>
        /// <param name="signature">The signature stream</param>
        /// <param name="input">The input ("old") stream</param>
        /// <param name="output">The output stream for the delta</param>
        public static void GenerateDelta(Stream signature, Stream input, Stream output)
        {
            // The signature is read first, and the delta is built by matching input blocks against
            // it.
            ChecksumFileReader Cksum = new ChecksumFileReader(signature);
            DeltaFile Deltafile = new DeltaFile(Cksum);
            Deltafile.GenerateDeltaFile(input, output);
        }
        
        /// <summary>
        /// Generate a delta from an input filename 
        /// </summary>
        /// <param name="signaturefile">The signature filename</param>
        /// <param name="filename">The input filename ("old" file)</param>
        /// <param name="deltafile">The output filename for the delta</param>
        public static void GenerateDelta(string signaturefile, string filename, string deltafile)
        {
            if (File.Exists(deltafile))
                File.Delete(deltafile);

            // All three files are opened before any work starts. A missing signature or input file
            // throws before the delta file is created.
            using (FileStream checksumstream = File.OpenRead(signaturefile))
            using (FileStream input = File.OpenRead(filename))
            using (FileStream output = File.Create(deltafile))
                GenerateDelta(checksumstream, input, output);
        }

        /// <summary>
        /// Take a base file ("old"), apply the patch and produce an updated file into
        /// the output stream
        /// </summary>
        /// <param name="basefile">The filename of the base file</param>
        /// <param name="deltafile">The filename of the delta (patch) file</param>
        /// <param name="outputfile">The filename to output the new file</param>
        public static void PatchFile(string basefile, string deltafile, string outputfile)
        {
            // outputfile must differ from basefile and deltafile, because this delete runs before
            // either is opened.
            if (File.Exists(outputfile))
                File.Delete(outputfile);

            // The using blocks close all three files even if patching throws. A partial output
            // file may remain.
            using (System.IO.FileStream baseio = System.IO.File.OpenRead(basefile))
            using (System.IO.FileStream deltaio = System.IO.File.OpenRead(deltafile))
            using (System.IO.FileStream outputio = System.IO.File.Create(outputfile))
                PatchFile(baseio, deltaio, outputio);
        }

        /// <summary>
        /// Take a base file ("old"), apply the delta and produce an updated file into
        /// the output stream
        /// </summary>
        /// <param name="basestream">The stream containing the base file</param>
        /// <param name="delta">The stream containing the delta patch</param>
        /// <param name="output">The stream to output the new file</param>
        public static void PatchFile(Stream basestream, Stream delta, Stream output)
        {
            DeltaFile deltafile = new DeltaFile(delta);
            // The base stream should be the file that the delta's signature was generated from.
            deltafile.PatchFile(basestream, output);
        }
    }
}
