using AutoMapper;

namespace LorviRio.MgmtTool.Api.Mappings;

/// <summary>
/// Base of the mapping groups: each group adds its maps to the one shared <see cref="IMapperConfigurationExpression"/>.
/// </summary>
public abstract class MapperBase
{
    protected MapperBase(IMapperConfigurationExpression mapper)
    {
        CreateMaps(mapper);
    }

    protected abstract void CreateMaps(IMapperConfigurationExpression mapper);
}
