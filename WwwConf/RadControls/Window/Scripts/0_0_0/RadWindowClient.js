// Client script of the RadWindowManager stand-in (stubs/Telerik): the manager object made by the
// init script, and windows that open in an iframe, move by their title bar and close.
var RadControlsNamespace = window.RadControlsNamespace || {};
RadControlsNamespace.AppendStyleSheet = function (inAjax, clientId, url) {
	var links = document.getElementsByTagName('link');
	for (var i = 0; i < links.length; i++)
		if (links[i].getAttribute('href') == url) return;
	var link = document.createElement('link');
	link.rel = 'stylesheet';
	link.type = 'text/css';
	link.href = url;
	(document.getElementsByTagName('head')[0] || document.body).appendChild(link);
};

var RadWindowNamespace = {
	managers: {},
	CreateManager: function (options) {
		var manager = new RadWindowManager(options);
		this.managers[options.id] = manager;
		window.radWindowManager = manager;
		return manager;
	},
	AddWindow: function (managerId, options) {
		var manager = this.managers[managerId];
		manager.windowOptions[options.id] = options;
		if (options.visibleOnPageLoad) manager.Open(options.url, options.id);
	}
};

function GetRadWindowManager() {
	return window.radWindowManager;
}

function RadWindowManager(options) {
	this.options = options;
	this.windowOptions = {};
	this.windows = {};
	this.templates = {};
	this.loc = window['localization_' + options.language] || {};
	var names = ['MinimizeTemplate', 'AlertTemplate', 'ConfirmTemplate', 'PromptTemplate', 'SplashTemplate'];
	for (var i = 0; i < names.length; i++) {
		var input = document.getElementById('RadWindowManager' + names[i]);
		if (input) this.templates[names[i]] = decodeURIComponent(input.value);
	}
	var manager = this;
	document.addEventListener('keydown', function (e) {
		if (e.keyCode == 27 && manager.activeWindow) manager.activeWindow.Close();
	});
}

RadWindowManager.prototype.Open = function (url, name) {
	var options = this.windowOptions[name] || {};
	var win = this.windows[name];
	if (!win) {
		win = new RadWindowObject(this, name, options);
		this.windows[name] = win;
	}
	win.SetUrl(url || options.url);
	win.Show();
	return win;
};

RadWindowManager.prototype.GetWindowByName = function (name) {
	return this.windows[name];
};

function RadWindowObject(manager, name, options) {
	this.manager = manager;
	this.name = name;
	this.options = options;
	var template = document.getElementById('RadWindowTemplate');
	this.element = template.firstChild.cloneNode(true);
	this.element.id = name;
	this.element.style.display = 'none';
	this.element.style.position = 'absolute';
	this.element.style.width = options.width || manager.options.width || '400px';
	this.element.style.height = options.height || manager.options.height || '300px';
	document.body.appendChild(this.element);
	this.titleElement = this.part('RadWTitle');
	this.frame = this.part('RadWContent');
	this.SetTitle(options.title || manager.options.title);
	var win = this;
	var loc = manager.loc;
	var buttons = { RadWClose: 'Close', RadWMinimize: 'Minimize', RadWReload: 'Reload' };
	for (var cls in buttons) {
		var button = this.part(cls);
		button.title = loc[buttons[cls]] || buttons[cls];
		button.onclick = (function (action) { return function () { win[action](); return false; }; })(buttons[cls]);
	}
	this.part('RadWTitlebar').onmousedown = function (e) { win.StartDrag(e); };
	if (options.modal) {
		this.overlay = document.createElement('div');
		this.overlay.className = 'RadWOverlay';
		this.overlay.style.display = 'none';
		document.body.appendChild(this.overlay);
	}
}

RadWindowObject.prototype.part = function (cls) {
	return this.element.getElementsByClassName(cls)[0];
};

RadWindowObject.prototype.SetUrl = function (url) {
	if (url) this.frame.src = url;
};

RadWindowObject.prototype.SetTitle = function (title) {
	this.titleElement.innerHTML = '';
	this.titleElement.appendChild(document.createTextNode(title || ''));
};

RadWindowObject.prototype.Show = function () {
	if (this.overlay) this.overlay.style.display = 'block';
	this.element.style.display = 'block';
	this.MoveTo(Math.max(0, (window.innerWidth - this.element.offsetWidth) / 2),
		Math.max(0, (window.innerHeight - this.element.offsetHeight) / 3));
	this.manager.activeWindow = this;
};

RadWindowObject.prototype.MoveTo = function (x, y) {
	this.element.style.left = x + 'px';
	this.element.style.top = y + 'px';
};

RadWindowObject.prototype.Close = function () {
	this.element.style.display = 'none';
	if (this.overlay) this.overlay.style.display = 'none';
	if (this.manager.activeWindow == this) this.manager.activeWindow = null;
};

RadWindowObject.prototype.Minimize = function () {
	var hidden = this.frame.style.display == 'none';
	this.frame.style.display = hidden ? '' : 'none';
	this.part('RadWStatusbar').style.display = hidden ? '' : 'none';
	this.element.style.height = hidden ? (this.options.height || '300px') : 'auto';
};

RadWindowObject.prototype.Reload = function () {
	this.frame.src = this.frame.src;
};

RadWindowObject.prototype.StartDrag = function (e) {
	var win = this;
	var dx = e.clientX - this.element.offsetLeft;
	var dy = e.clientY - this.element.offsetTop;
	document.onmousemove = function (ev) { win.MoveTo(ev.clientX - dx, ev.clientY - dy); return false; };
	document.onmouseup = function () { document.onmousemove = null; document.onmouseup = null; };
};
