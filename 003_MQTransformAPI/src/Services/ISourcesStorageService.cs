namespace MQTransformAPI.Services;

public interface ISourcesStorageService
{
    Task CreateOrRewriteTemplateAsync(string fileName, Stream stream);
    Task CreateOrRewriteTransformAsync(string fileName, Stream stream);
    Task<string> GetTemplateAsStringAsync(string fileName);
    Task<string> GetTransformAsStringAsync(string fileName);
    void DeleteTemplate(string fileName);
    void DeleteTransform(string fileName);
    string[] GetTemplatesFilesNames();
    string[] GetTransformsFilesNames();
    string GetTemplatesSourcePath();
    string GetTransformsSourcePath();
}
