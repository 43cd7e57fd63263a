using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Volo.Abp;

namespace Sylavex.ClassLibrary;

public static class SylavexClassLibrary
{
    /// <summary>
    /// Reads an import file into CreateUpdate{modelName}Dto objects of namespace
    /// Sylavex.{moduleName}.{modelName}s.Dtos; see the other overload for the file's format.
    /// </summary>
    public static List<object> ImportDataFromUploadTxt(IFormFile input, string moduleName, string modelName)
    {
        var typeName = $"Sylavex.{moduleName}.{modelName}s.Dtos.CreateUpdate{modelName}Dto";
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                   ?? throw new BusinessException("未找到导入类型：" + typeName);
        return ImportDataFromUploadTxt(input, type);
    }

    /// <summary>
    /// Reads an import file into objects of the given type. The file is UTF-8 text: its first line
    /// names the type's properties, each further line is one object, values are separated by tabs
    /// and converted to their property's type; an empty value leaves the property's default.
    /// </summary>
    public static List<object> ImportDataFromUploadTxt(IFormFile input, Type type)
    {
        using var reader = new StreamReader(input.OpenReadStream(), Encoding.UTF8);
        var properties = (reader.ReadLine() ?? "").Split('\t').Select(name => type.GetProperty(name.Trim())).ToArray();
        var items = new List<object>();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var values = line.Split('\t');
            var item = Activator.CreateInstance(type)!;
            for (var i = 0; i < properties.Length && i < values.Length; i++)
            {
                if (properties[i] != null && values[i].Length > 0)
                    properties[i]!.SetValue(item, ConvertValue(values[i], properties[i]!.PropertyType));
            }
            items.Add(item);
        }
        return items;
    }

    private static object ConvertValue(string value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(Guid) ? Guid.Parse(value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>The initial password of a provisioned user: its number with a fixed suffix that
    /// meets the password rules (upper and lower case, a digit and a symbol).</summary>
    public static string GenUserPassword(string number) => number + "@Pwd1";
}
