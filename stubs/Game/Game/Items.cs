// Stand-in for the game's items: item classes read from a mod's Config/items.xml, their actions
// created from the "Class, Assembly" names there, and the held item's primary and secondary use.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

public class ItemActionData
{
    public readonly ItemInventoryData invData;
    public readonly int indexInEntityOfAction;

    public ItemActionData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        invData = _invData;
        indexInEntityOfAction = _indexInEntityOfAction;
    }
}

public abstract class ItemAction
{
    public virtual ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction) =>
        new ItemActionData(_invData, _indexInEntityOfAction);

    public abstract void ExecuteAction(ItemActionData _actionData, bool _bReleased);

    public virtual bool IsActionRunning(ItemActionData _actionData) => false;
}

public class ItemClass
{
    public static readonly Dictionary<string, ItemClass> List = new Dictionary<string, ItemClass>();

    public string Name;
    public readonly ItemAction[] Actions = new ItemAction[2];
    public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();

    public static ItemClass GetItemClass(string _name) => _name != null && List.TryGetValue(_name, out ItemClass c) ? c : null;

    // Reads <items><item name=".."><property name=".." value=".."/><property class="Action0">
    // <property name="Class" value="Type, Assembly"/></property></item></items>.
    public static void LoadItems(string _itemsXml)
    {
        foreach (XElement item in XDocument.Load(_itemsXml).Root.Elements("item"))
        {
            var ic = new ItemClass { Name = (string)item.Attribute("name") };
            foreach (XElement prop in item.Elements("property"))
            {
                string cls = (string)prop.Attribute("class");
                if (cls != null && cls.StartsWith("Action") && int.TryParse(cls.Substring(6), out int index))
                {
                    foreach (XElement p in prop.Elements("property"))
                        if ((string)p.Attribute("name") == "Class")
                            ic.Actions[index] = CreateAction((string)p.Attribute("value"));
                }
                else if (prop.Attribute("name") != null)
                    ic.Properties[(string)prop.Attribute("name")] = (string)prop.Attribute("value");
            }
            List[ic.Name] = ic;
        }
    }

    private static ItemAction CreateAction(string _className)
    {
        Type t = null;
        string[] parts = _className.Split(',');
        if (parts.Length == 2)
        {
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == parts[1].Trim())
                    t = a.GetType(parts[0].Trim());
        }
        else
            t = Type.GetType(_className);
        if (t == null)
        {
            Log.Error("Item action class not found: " + _className);
            return null;
        }
        return (ItemAction)Activator.CreateInstance(t);
    }
}

public class ItemInventoryData
{
    public readonly EntityAlive holdingEntity;
    public readonly ItemClass item;
    public readonly ItemActionData[] actionData = new ItemActionData[2];

    public ItemInventoryData(EntityAlive _holder, ItemClass _item)
    {
        holdingEntity = _holder;
        item = _item;
        for (int i = 0; i < 2; i++)
            if (_item?.Actions[i] != null)
                actionData[i] = _item.Actions[i].CreateModifierData(this, i);
    }

    // A press then a release of the use button (0 primary, 1 secondary).
    public bool Use(int _action)
    {
        ItemAction a = item?.Actions[_action];
        if (a == null)
            return false;
        a.ExecuteAction(actionData[_action], false);
        a.ExecuteAction(actionData[_action], true);
        return true;
    }
}
