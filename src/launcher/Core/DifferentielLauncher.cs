using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;

using Microsoft.Win32.SafeHandles;

using ZstdSharp.Unsafe;

using static ZstdSharp.Unsafe.Methods;

namespace GameLauncher.Core;

/// <summary>
/// Reconstruction d'une version du lanceur à partir de l'actuelle et d'un différentiel zstd.
/// </summary>
public static class DifferentielLauncher
{
    /// <summary>Chiffres gardés pour chaque empreinte dans le nom du fichier du différentiel.</summary>
    public const int ChiffresEmpreinte = 16;

    /// <summary>Fenêtre maximale acceptée : 2³⁰ octets.</summary>
    private const int FenetreMax = 30;

    /// <param name="adresseExe">Adresse de l'exécutable effectivement téléchargé.</param>
    public static string AdresseCompressee(string adresseExe) => adresseExe + ".zst";

    /// <summary>
    /// Adresse du différentiel entre la version actuelle et la version visée, relative à l'adresse de
    /// l'exécutable ; <c>null</c> si une empreinte ou l'adresse n'est pas valable.
    /// </summary>
    public static string? AdresseDuDifferentiel(string adresseExe, string empreinteActuelle, string empreinteVisee)
    {
        if (!EstUneEmpreinte(empreinteActuelle) || !EstUneEmpreinte(empreinteVisee)
            || !Uri.TryCreate(adresseExe, UriKind.Absolute, out Uri? racine))
        {
            return null;
        }
        string nom = $"delta/{empreinteActuelle[..ChiffresEmpreinte]}-{empreinteVisee[..ChiffresEmpreinte]}.zst".ToLowerInvariant();
        return new Uri(racine, nom).ToString();
    }

    /// <summary>
    /// Exactly 64 hex digits in either case. Null or any other length gives false.
    /// </summary>
    public static bool EstUneEmpreinte(string? texte)
        => texte is { Length: 64 } && texte.All(Uri.IsHexDigit);

    /// <summary>SHA-256 du fichier en hexadécimal minuscule, comme celui de l'émetteur.</summary>
    /// <remarks>Partage large : le fichier peut être ouvert ailleurs, y compris en écriture.</remarks>
    public static string Empreinte(string chemin)
    {
        using FileStream source = new(chemin, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        // The hash is lowercase so it can be compared ordinally with the sender's hash.
        return Convert.ToHexStringLower(SHA256.HashData(source));
    }

    /// <summary>
    /// Décompresse <paramref name="compresse"/> dans <paramref name="sortie"/>, en s'arrêtant dès que la
    /// sortie dépasse <paramref name="tailleMax"/> octets : c'est le seul garde-fou contre un fichier
    /// qui prétend peu et se décompresse en plein disque.
    /// </summary>
    /// <remarks>
    /// <paramref name="reference"/> est <b>mappé</b>, pas lu, et sert de préfixe à la décompression.
    /// </remarks>
    public static unsafe void Rebatir(string? reference, string compresse, string sortie, long tailleMax)
    {
        if (reference is null)
        {
            Decompresser(null, 0, compresse, sortie, tailleMax);
            return;
        }

        using FileStream source = new(reference, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Une référence vide ne peut pas être mappée et ne servirait de rien comme préfixe.
        if (source.Length == 0)
        {
            throw new InvalidDataException("référence vide");
        }

        using MemoryMappedFile carte = MemoryMappedFile.CreateFromFile(source, null, 0,
            MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: false);
        using MemoryMappedViewAccessor vue = carte.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        // The pointer stays acquired until zstd has finished. The prefix is only referenced, so
        // the mapping must stay readable for the whole decompression.
        SafeMemoryMappedViewHandle handle = vue.SafeMemoryMappedViewHandle;
        byte* debut = null;
        handle.AcquirePointer(ref debut);
        try
        {
            // The view starts on an allocation boundary, so PointerOffset moves the pointer to
            // byte 0 of the file. The prefix length is the file length, not the view capacity,
            // which may be rounded up.
            Decompresser(debut + (nint)vue.PointerOffset, source.Length,
                compresse, sortie, tailleMax);
        }
        finally
        {
            handle.ReleasePointer();
        }
    }

    /// <summary>
    /// <paramref name="reference"/> nul : décompression simple, sans préfixe.
    /// </summary>
    private static unsafe void Decompresser(byte* reference, long tailleReference,
        string compresse, string sortie, long tailleMax)
    {
        ZSTD_DCtx_s* flux = ZSTD_createDCtx();
        if (flux is null)
        {
            throw new InvalidDataException("zstd : contexte de décompression indisponible");
        }

        try
        {
            // Frames that declare a window larger than 2^30 are rejected with an error instead of
            // allocating that much memory.
            Verifier(ZSTD_DCtx_setParameter(flux, ZSTD_dParameter.ZSTD_d_windowLogMax, FenetreMax));
            // La version actuelle sert de préfixe au différentiel.
            if (reference is not null)
            {
                // The prefix has to be set before the first call to ZSTD_decompressStream.
                Verifier(ZSTD_DCtx_refPrefix(flux, reference, (nuint)tailleReference));
            }

            using FileStream source = new(compresse, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            using FileStream cible = new(sortie, FileMode.Create, FileAccess.Write,
                FileShare.None, 1024 * 1024);
            byte[] entree = new byte[(int)ZSTD_DStreamInSize()];
            byte[] dehors = new byte[(int)ZSTD_DStreamOutSize()];
            // This starts non-zero so that an empty compressed file ends up reported as truncated
            // instead of producing an empty output.
            nuint reste = 1;
            long ecrit = 0;
            fixed (byte* bufferIn = entree)
            fixed (byte* bufferOut = dehors)
            {
                int lu;
                do
                {
                    lu = source.Read(entree, 0, entree.Length);
                    // At end of file the loop still calls zstd once with empty input, to flush any
                    // pending output. It only breaks here when the last frame is already complete.
                    if (lu == 0 && reste == 0)
                    {
                        break;
                    }
                    ZSTD_inBuffer_s tampon = new() { src = bufferIn, size = (nuint)lu };
                    bool plein;
                    do
                    {
                        ZSTD_outBuffer_s sortieZstd = new() { dst = bufferOut, size = (nuint)dehors.Length };
                        // A result of 0 means a frame has been fully decoded and flushed. A
                        // non-zero result means more input is expected.
                        reste = Verifier(ZSTD_decompressStream(flux, &sortieZstd, &tampon));
                        ecrit += (long)sortieZstd.pos;
                        // The check runs before Write, so the file never holds more than tailleMax
                        // bytes. The check is per chunk: with a cap of 10 and a 128 KiB chunk, the
                        // first chunk throws.
                        if (ecrit > tailleMax)
                        {
                            throw new InvalidDataException($"zstd : plus de {tailleMax} octets, arrêté");
                        }
                        // The cast cannot overflow because pos never exceeds dehors.Length.
                        cible.Write(dehors, 0, (int)sortieZstd.pos);
                        // Un même tampon d'entrée peut remplir plusieurs tampons de sortie.
                        plein = sortieZstd.pos == sortieZstd.size;
                    }
                    while (tampon.pos < tampon.size || (plein && reste != 0));
                }
                while (lu != 0);
                // If an exception is thrown here or earlier, the partly written output file stays
                // on disk.
                if (reste != 0)
                {
                    throw new InvalidDataException("zstd : fichier tronqué");
                }
            }
        }
        finally
        {
            ZSTD_freeDCtx(flux);
        }
    }

    /// <summary>
    /// Error codes become exceptions. Any other value, such as a size hint or 0, is returned
    /// unchanged.
    /// </summary>
    private static nuint Verifier(nuint code)
    {
        if (ZSTD_isError(code))
        {
            throw new InvalidDataException("zstd : " + new string(ZSTD_getErrorName(code).AsSpan()));
        }
        return code;
    }
}
