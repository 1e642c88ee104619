/*
 * Names an embedded file and its extension; ReadData supplies bytes on demand.
 */
using System;

namespace CUE4Parse_Conversion.Dto;

public sealed record EmbeddedFileDto(string Name, string Extension, Func<byte[]> ReadData);
