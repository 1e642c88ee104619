/*
 * Lists eight material texture layouts, each named by a three-letter code.
 */
namespace CUE4Parse_Conversion.Dto;

public enum EMaterialTextureLayout
{
    ORM,
    RMA,
    ROM,
    RSM,
    MRA,
    MRO,
    SRM,
    HRM
}
