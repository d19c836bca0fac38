using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds each scene in code as its scene file would hold it: objects are made inactive, their
/// serialized references wired as the inspector would, then activated in an order in which every
/// Awake and OnEnable finds what it needs.
/// </summary>
public static class Scenes
{
    public const string MainMenu = "MainMenu";
    public const string FreeTune = "FreeTune";

    public static void Register()
    {
        Player.RegisterScene(MainMenu, BuildMainMenu);
        Player.RegisterScene(FreeTune, BuildFreeTune);
    }

    /// <summary>Build index 0: the menu's document and controller, and the listener the volume drives.</summary>
    public static void BuildMainMenu()
    {
        var camera = Inactive("Main Camera");
        camera.AddComponent<AudioListener>();

        var menu = Inactive("MainMenu");
        var document = View(menu, "UI/MainMenu.uxml");
        Wire(menu.AddComponent<MainMenuController>(), "uiDocument", document);

        camera.SetActive(true);
        menu.SetActive(true);
    }

    public static void BuildFreeTune()
    {
    }

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static UIDocument View(GameObject host, string uxml)
    {
        var document = host.AddComponent<UIDocument>();
        document.visualTreeAsset = VisualTreeAsset.FromFile(uxml);
        return document;
    }

    /// <summary>Sets a serialized field (public or private), as the inspector would.</summary>
    public static void Wire(object target, string field, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null) continue;
            info.SetValue(target, value);
            return;
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
