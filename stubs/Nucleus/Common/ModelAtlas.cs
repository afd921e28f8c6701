/*
 * Stand-in for the engine: a named region of a model's texture atlas.
 */
namespace Nucleus.Common.Models;

public interface IModelAtlasRegion;
