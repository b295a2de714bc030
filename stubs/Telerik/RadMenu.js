// Stand-in for the r.a.d.menu client object (RadMenu), plainest form, with only what ItemListView's
// context-menu script uses: new RadMenu(elementId, isContextMenu, ..), ContextHtmlElementID,
// ShadowColor and Click(item, event). A right click inside the element named by ContextHtmlElementID
// shows the menu's element at the mouse; Click hides it and runs the item's post-back (rmPbAction).
// The build copies this file into the site as RadControls/Menu/Scripts/RadMenu.js.
function RadMenu(id, isContextMenu)
{
	this.ID = id;
	this.IsContextMenu = isContextMenu;
	this.ContextHtmlElementID = "";
	this.ShadowColor = "";
	RadMenu.Menus.push(this);
}

RadMenu.Menus = [];

RadMenu.prototype.Show = function (e)
{
	var menu = document.getElementById(this.ID);
	menu.style.position = "absolute";
	menu.style.left = e.pageX + "px";
	menu.style.top = e.pageY + "px";
	menu.style.boxShadow = "3px 3px 4px " + (this.ShadowColor || "Gray");
	menu.style.display = "block";
};

RadMenu.prototype.Hide = function ()
{
	document.getElementById(this.ID).style.display = "none";
};

RadMenu.prototype.Click = function (item, e)
{
	this.Hide();
	var action = item.getAttribute("rmPbAction");
	if (action) eval(action);
};

document.addEventListener("contextmenu", function (e)
{
	for (var el = e.target; el && el.id != undefined; el = el.parentNode)
	{
		for (var i = RadMenu.Menus.length - 1; i >= 0; i--)
		{
			if (el.id != "" && RadMenu.Menus[i].IsContextMenu && RadMenu.Menus[i].ContextHtmlElementID == el.id)
			{
				e.preventDefault();
				RadMenu.Menus[i].Show(e);
				return;
			}
		}
	}
});

document.addEventListener("click", function (e)
{
	for (var i = 0; i < RadMenu.Menus.length; i++)
	{
		var menu = document.getElementById(RadMenu.Menus[i].ID);
		if (menu && !menu.contains(e.target)) menu.style.display = "none";
	}
});
