/*
 * Declares the catalogue of speech-recognition models the app can download and run. Each AsrModel
 * holds display text, an engine kind, a Hugging Face repository pinned to a commit, its file names
 * and a SHA-256 for each file. Resolve maps a stored id to a catalogue entry and falls back to
 * ParakeetV3, while All fixes the order of the entries. Files yields the ordered list that
 * AsrDownload numbers and counts.
 */
using System;
using System.Collections.Generic;

namespace MelveLia.Voice.Core.Asr
{
    /// <summary>
    /// Only StreamingTransducer makes Streams true; the numeric values are written out, so
    /// reordering members leaves them unchanged.
    /// </summary>
    public enum AsrModelKind
    {
        NemoTransducer = 0,
        Whisper = 1,
        StreamingTransducer = 2,
    }

    /// <summary>
    /// Every required member must be set in the object initializer or construction fails to
    /// compile; all members are init-only, so entries cannot be changed after the catalogue is
    /// built.
    /// </summary>
    public sealed class AsrModel
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string Chip { get; init; }
        public required string Detail { get; init; }
        public required string HistoryLabel { get; init; }
        public required string SizeLabel { get; init; }
        public required AsrModelKind Kind { get; init; }
        /// <summary>
        /// Every catalogue entry sets 128.
        /// </summary>
        public required int FeatureDim { get; init; }

        /// <summary>
        /// Together with Revision this forms BaseUrl: host, then repo, then "/resolve/", then the
        /// revision, ending in a slash so a file name can follow.
        /// </summary>
        public required string HuggingFaceRepo { get; init; }
        public required string Revision { get; init; }

        public required string TokensFile { get; init; }
        public required string EncoderFile { get; init; }
        public required string DecoderFile { get; init; }
        /// <summary>
        /// Null or empty means a three-file model; the Whisper entries leave it unset.
        /// </summary>
        public string? JoinerFile { get; init; }

        public bool Recommended { get; init; }

        /// <summary>Decoder language; "" lets a multilingual Whisper model infer it.</summary>
        public string WhisperLanguage { get; init; } = "";

        /// <summary>
        /// Entries that don't set it keep -1; the Whisper entries set 300 or 50.
        /// </summary>
        public int WhisperTailPaddings { get; init; } = -1;

        /// <summary>Approximate download size in bytes.</summary>
        public long? ExpectedBytes { get; init; }

        /// <summary>
        /// Only NemotronStreaming sets this; every other entry leaves it null.
        /// </summary>
        public string? SourceStamp { get; init; }

        /// <summary>
        /// No separator is added between the parts, so Revision must not be empty or the result
        /// would contain "/resolve//".
        /// </summary>
        public string BaseUrl => "https://huggingface.co/" + HuggingFaceRepo + "/resolve/" + Revision + "/";

        public bool Streams => Kind == AsrModelKind.StreamingTransducer;

        /// <summary>
        /// Lowercase hex SHA-256 for each pinned file, keyed by file name.
        /// </summary>
        public IReadOnlyDictionary<string, string> Sha256 { get; init; }
            = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Built anew on each read, in the order tokens, decoder, joiner, encoder: Parakeet and
        /// Nemotron give four files with the encoder as number 4, and the Whisper entries give
        /// three.
        /// </summary>
        public IReadOnlyList<string> Files =>
            JoinerFile is { Length: > 0 }
                ? [TokensFile, DecoderFile, JoinerFile, EncoderFile]
                : [TokensFile, DecoderFile, EncoderFile];
    }

    public static class AsrModels
    {
        /// <summary>
        /// Null, blank or unknown ids fall back to ParakeetV3 instead of failing; matching is
        /// case-insensitive, and the first entry in All with that id wins.
        /// </summary>
        public static AsrModel Resolve(string? id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var model in All)
                {
                    if (model.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    {
                        return model;
                    }
                }
            }

            return ParakeetV3;
        }

        /// <summary>
        /// Uses the indexer, so a repeated file name keeps its last hash instead of throwing as Add
        /// would.
        /// </summary>
        private static Dictionary<string, string> Pins(params (string File, string Hash)[] pairs)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (file, hash) in pairs)
            {
                map[file] = hash;
            }
            return map;
        }

        /// <summary>
        /// The fallback for Resolve and the only entry with Recommended set.
        /// </summary>
        public static readonly AsrModel ParakeetV3 = new()
        {
            Id = "parakeet-v3",
            Title = "Parakeet V3 (Multilingual)",
            Chip = "Local · Parakeet V3",
            HistoryLabel = "Parakeet V3",
            Detail = "670 MB · 25 languages · fastest on CPU",
            SizeLabel = "670 MB",
            ExpectedBytes = 670_478_772,
            Kind = AsrModelKind.NemoTransducer,
            FeatureDim = 128,
            HuggingFaceRepo = "csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8",
            // Immutable commit on the source repo.
            Revision = "2bda32ec70b097a55adaa07d9a7173915b43cc78",
            TokensFile = "tokens.txt",
            EncoderFile = "encoder.int8.onnx",
            DecoderFile = "decoder.int8.onnx",
            JoinerFile = "joiner.int8.onnx",
            Recommended = true,
            Sha256 = Pins(
                ("tokens.txt", "d58544679ea4bc6ac563d1f545eb7d474bd6cfa467f0a6e2c1dc1c7d37e3c35d"),
                ("encoder.int8.onnx", "acfc2b4456377e15d04f0243af540b7fe7c992f8d898d751cf134c3a55fd2247"),
                ("decoder.int8.onnx", "179e50c43d1a9de79c8a24149a2f9bac6eb5981823f2a2ed88d655b24248db4e"),
                ("joiner.int8.onnx", "3164c13fc2821009440d20fcb5fdc78bff28b4db2f8d0f0b329101719c0948b3")),
        };

        public static readonly AsrModel WhisperTurbo = new()
        {
            Id = "whisper-turbo",
            Title = "Whisper Large v3 Turbo",
            Chip = "Local · Whisper Turbo",
            HistoryLabel = "Whisper Turbo",
            Detail = "~1.0 GB · multilingual · slower than Parakeet",
            SizeLabel = "~1.0 GB",
            Kind = AsrModelKind.Whisper,
            FeatureDim = 128,
            HuggingFaceRepo = "csukuangfj/sherpa-onnx-whisper-turbo",
            // Pinned to an immutable commit.
            Revision = "2ca6ff69fc878651b770880507669577ac41c2ff",
            TokensFile = "turbo-tokens.txt",
            EncoderFile = "turbo-encoder.int8.onnx",
            DecoderFile = "turbo-decoder.int8.onnx",
            WhisperLanguage = "",
            WhisperTailPaddings = 300,
            ExpectedBytes = 1_036_613_791,
            Sha256 = Pins(
                ("turbo-tokens.txt", "b34b360dbb493e781e479794586d661700670d65564001f23024971d1f2fa126"),
                ("turbo-encoder.int8.onnx", "b02dcdf54f348741e93fe732b67d933c8dcb6735655f710640143081db38878b"),
                ("turbo-decoder.int8.onnx", "20accd02388482eb3a46bd615631adfdc85e1eb2c7db9ea3f02a40ffe6b81547")),
        };

        /// <summary>
        /// WhisperLanguage is fixed to "en" here, unlike the multilingual Whisper entries, which
        /// leave it empty.
        /// </summary>
        public static readonly AsrModel DistilLargeV35 = new()
        {
            Id = "distil-large-v3.5",
            Title = "Distil Large v3.5 (English)",
            Chip = "Local · Distil v3.5",
            HistoryLabel = "Distil v3.5",
            Detail = "~940 MB · English only · slower than Parakeet",
            SizeLabel = "~940 MB",
            Kind = AsrModelKind.Whisper,
            FeatureDim = 128,
            HuggingFaceRepo = "csukuangfj/sherpa-onnx-whisper-distil-large-v3.5",
            Revision = "2933155a51e982b9ebd9ca3b7fb80fc78162fa64",

            TokensFile = "distil-large-v3.5-tokens.txt",
            EncoderFile = "distil-large-v3.5-encoder.int8.onnx",
            DecoderFile = "distil-large-v3.5-decoder.int8.onnx",
            WhisperLanguage = "en",
            WhisperTailPaddings = 50,
            ExpectedBytes = 983_836_080,
            Sha256 = Pins(
                ("distil-large-v3.5-tokens.txt", "b34b360dbb493e781e479794586d661700670d65564001f23024971d1f2fa126"),
                ("distil-large-v3.5-encoder.int8.onnx", "c30727100ba2dfbe64f2309a2ec44a5049b005d8a6c0acce49952f635083cbdb"),
                ("distil-large-v3.5-decoder.int8.onnx", "7cef98c7b5491ba52a520fd61da957a62e6e64c702c6c8aeac8cdfb146cbdb6a")),
        };

        public static readonly AsrModel WhisperLargeV3 = new()
        {
            Id = "whisper-large-v3",
            Title = "Whisper Large v3",
            Chip = "Local · Whisper v3",
            HistoryLabel = "Whisper v3",
            Detail = "~1.7 GB · multilingual · slowest of the four",
            SizeLabel = "~1.7 GB",
            Kind = AsrModelKind.Whisper,
            FeatureDim = 128,
            HuggingFaceRepo = "csukuangfj/sherpa-onnx-whisper-large-v3",
            Revision = "2a6507094dd6020d939d78e3f1834a1d06267fca",
            TokensFile = "large-v3-tokens.txt",
            EncoderFile = "large-v3-encoder.int8.onnx",
            DecoderFile = "large-v3-decoder.int8.onnx",
            WhisperLanguage = "",
            WhisperTailPaddings = 300,
            ExpectedBytes = 1_775_753_918,
            Sha256 = Pins(
                ("large-v3-tokens.txt", "b34b360dbb493e781e479794586d661700670d65564001f23024971d1f2fa126"),
                ("large-v3-encoder.int8.onnx", "d531cf17248acc43e8c09b472a0877055e770877857a5332fc1304b36534ec85"),
                ("large-v3-decoder.int8.onnx", "ebc6bfd88e162a46cb3edee8a7e727e1dcbc65cabecb19e2573695e4d495e1af")),
        };

        /// <summary>
        /// The only StreamingTransducer entry, so it is the only one for which Streams is true; it
        /// sets no ExpectedBytes.
        /// </summary>
        public static readonly AsrModel NemotronStreaming = new()
        {
            Id = "nemotron-streaming",
            Title = "Nemotron Streaming (English)",
            Chip = "Local · Nemotron",
            HistoryLabel = "Nemotron",
            Detail = "662 MB · English · 560 ms chunks · live text · experimental",
            SizeLabel = "662 MB",
            Kind = AsrModelKind.StreamingTransducer,
            FeatureDim = 128,
            HuggingFaceRepo = "csukuangfj2/sherpa-onnx-nemotron-speech-streaming-en-0.6b-560ms-int8-2026-04-25",
            Revision = "52056fdc070914a48dcd68b31b44d6a6f5b85902",
            SourceStamp = "560ms-2026-04-25",
            TokensFile = "tokens.txt",
            EncoderFile = "encoder.int8.onnx",
            DecoderFile = "decoder.int8.onnx",
            JoinerFile = "joiner.int8.onnx",
            Sha256 = Pins(
                ("tokens.txt", "dc0b4584ab2e4ddbf888425c076c61b736e7356a015250db7d307e6f1a8188ff"),
                ("encoder.int8.onnx", "7d932213491ad355c6e5576705dc3494731a52af87d7a1b954559340147909d8"),
                ("decoder.int8.onnx", "0be9702c2f427a2b6bb241d298e0d3836a558de1f5b9fd3018f1cce6e2b3fa98"),
                ("joiner.int8.onnx", "a35eac38a22ebceb04d230ed7afe0d68f446ba6914a036b97f14fece95967e23")),
        };

        /// <summary>
        /// Static fields initialise in textual order, so this list must stay below the model
        /// fields; placed above them, it would capture null entries.
        /// </summary>
        public static IReadOnlyList<AsrModel> All { get; } =
            [
                ParakeetV3,
                WhisperTurbo,
                DistilLargeV35,
                WhisperLargeV3,
                NemotronStreaming,
            ];
    }
}
