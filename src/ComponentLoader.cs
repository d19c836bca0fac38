/*
 * Loads and saves engine components as JSON files in a folder beside the project's Assets
 * directory. Each file holds a wrapper with a type name and a nested JSON string.
 * LoadComponentFromJSON reads the wrapper, turns the type name into a new ScriptableObject
 * instance through CreateComponentFromType, then overwrites that instance's fields from the nested
 * string. SaveComponentToJSON writes the same two-level shape, and ExportComponentTemplate uses it
 * to write a filled-in example for one type. LoadAllModComponents walks the folder recursively,
 * collects each component that loads, and logs and skips files that fail.
 */
using System.IO;
using UnityEngine;
using System.Collections.Generic;

public class ComponentLoader : MonoBehaviour
{
    [Header("Mod Settings")]
    [Tooltip("Directory to search for mod component JSON files (relative to project root)")]
    public string modsFolderPath = "Mods/EngineComponents";

    /// <summary>
    /// Application.dataPath is the Assets folder, so the ".." step resolves modsFolderPath against
    /// its parent; the literal ".." segment stays in the string and the file system resolves it.
    /// </summary>
    private string GetModsFullPath()
    {
        return Path.Combine(Application.dataPath, "..", modsFolderPath);
    }

    public List<EngineComponent> LoadAllModComponents()
    {
        List<EngineComponent> loadedComponents = new List<EngineComponent>();
        string fullPath = GetModsFullPath();

        // A missing folder is created and the empty list is returned without scanning; the next
        // call scans the new folder.
        if (!Directory.Exists(fullPath))
        {
            Debug.Log($"Mods folder not found at {fullPath}. Creating directory...");
            Directory.CreateDirectory(fullPath);
            return loadedComponents;
        }

        // AllDirectories includes JSON files in nested subfolders; the results are not sorted
        // here, so load order is whatever the file system returns.
        string[] jsonFiles = Directory.GetFiles(fullPath, "*.json", SearchOption.AllDirectories);
        Debug.Log($"Found {jsonFiles.Length} JSON files in mods folder");

        foreach (string file in jsonFiles)
        {
            // Malformed JSON makes JsonUtility.FromJson throw, and read errors throw too; catching
            // here logs the file and lets the remaining files load. A null result, already logged
            // inside LoadComponentFromJSON, is skipped.
            try
            {
                EngineComponent component = LoadComponentFromJSON(file);
                if (component != null)
                {
                    loadedComponents.Add(component);
                    Debug.Log($"Loaded mod component: {component.componentName}");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to load component from {file}: {e.Message}");
            }
        }

        return loadedComponents;
    }

    /// <summary>
    /// On-disk envelope: componentType names the concrete class and data holds that component's own
    /// JSON as an escaped string, because FromJson needs the target type before it can read the
    /// fields.
    /// </summary>
    [System.Serializable]
    private class ComponentWrapper
    {
        public string componentType;
        public string data;
    }

    public EngineComponent LoadComponentFromJSON(string filePath)
    {
        if (!File.Exists(filePath))
        {
            Debug.LogError($"JSON file not found: {filePath}");
            return null;
        }

        string json = File.ReadAllText(filePath);
        ComponentWrapper wrapper = JsonUtility.FromJson<ComponentWrapper>(json);

        if (wrapper == null || string.IsNullOrEmpty(wrapper.componentType))
        {
            Debug.LogError($"Invalid component JSON format in {filePath}");
            return null;
        }

        // The type has to be resolved before any field data is read, since FromJsonOverwrite needs
        // an existing instance of the right class.
        EngineComponent component = CreateComponentFromType(wrapper.componentType);
        if (component == null)
        {
            Debug.LogError($"Unknown component type: {wrapper.componentType}");
            return null;
        }

        // FromJsonOverwrite sets only the fields present in data, so fields missing from the file
        // keep the class defaults. The candidate id is built after the overwrite so it can use the
        // loaded name, e.g. a Crankshaft named "Billet" gives "mod:Crankshaft:Billet".
        JsonUtility.FromJsonOverwrite(wrapper.data, component);
        component.EnsureComponentId($"mod:{wrapper.componentType}:{component.componentName}");
        return component;
    }

    public void SaveComponentToJSON(EngineComponent component, string fileName)
    {
        string fullPath = GetModsFullPath();
        if (!Directory.Exists(fullPath))
        {
            Directory.CreateDirectory(fullPath);
        }

        // GetType().Name is the short class name, which is what CreateComponentFromType matches
        // through nameof, so saved files load back; a type missing from that switch saves but is
        // rejected on load.
        string componentType = component.GetType().Name;
        string data = JsonUtility.ToJson(component, true);

        ComponentWrapper wrapper = new ComponentWrapper
        {
            componentType = componentType,
            data = data
        };

        string wrapperJson = JsonUtility.ToJson(wrapper, true);
        // fileName is used as given, so the caller supplies the .json extension, and an existing
        // file of that name is overwritten.
        string filePath = Path.Combine(fullPath, fileName);
        File.WriteAllText(filePath, wrapperJson);
        Debug.Log($"Component saved to {filePath}");
    }

    private EngineComponent CreateComponentFromType(string typeName)
    {
        // Matching is exact and case-sensitive; any other string returns null, which callers
        // report as an unknown type.
        switch (typeName)
        {
            case nameof(EngineBase): return ScriptableObject.CreateInstance<EngineBase>();
            case nameof(Crankshaft): return ScriptableObject.CreateInstance<Crankshaft>();
            case nameof(Pistons): return ScriptableObject.CreateInstance<Pistons>();
            case nameof(ConnectingRods): return ScriptableObject.CreateInstance<ConnectingRods>();
            case nameof(CylinderHead): return ScriptableObject.CreateInstance<CylinderHead>();
            case nameof(Camshaft): return ScriptableObject.CreateInstance<Camshaft>();
            case nameof(IntakeManifold): return ScriptableObject.CreateInstance<IntakeManifold>();
            case nameof(ExhaustHeader): return ScriptableObject.CreateInstance<ExhaustHeader>();
            case nameof(FuelInjector): return ScriptableObject.CreateInstance<FuelInjector>();
            case nameof(ForcedInduction): return ScriptableObject.CreateInstance<ForcedInduction>();
            case nameof(EngineMounts): return ScriptableObject.CreateInstance<EngineMounts>();
            case nameof(Flywheel): return ScriptableObject.CreateInstance<Flywheel>();
            case nameof(Clutch): return ScriptableObject.CreateInstance<Clutch>();
            case nameof(Gearbox): return ScriptableObject.CreateInstance<Gearbox>();
            default: return null;
        }
    }

    public void ExportComponentTemplate(string componentType)
    {
        EngineComponent template = CreateComponentFromType(componentType);
        if (template == null)
        {
            Debug.LogError($"Cannot create template for type: {componentType}");
            return;
        }

        // Placeholder text fills the descriptive fields. The file lands in the mods folder as
        // Template_<type>.json, e.g. Template_Gearbox.json, so a later LoadAllModComponents call
        // loads it like any other component.
        template.componentName = $"Example {componentType}";
        template.description = "Description of this component";
        template.manufacturer = "Modder Name";

        SaveComponentToJSON(template, $"Template_{componentType}.json");
        Debug.Log($"Template exported for {componentType}");
    }
}
