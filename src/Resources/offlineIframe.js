// Offline page logic (ES5, for the IE WebBrowser). It lists the methods in offlinePage.methods,
// shows the form of the one chosen, and sends each entry to the window.external check that
// answers OK (the window closes), RETRY (try again) or FORBIDDEN (offline sign-in is used up).

// Called by the plug-in when the security-key window reports a failure.
function externalU2FAuthenticationError() {
    offlinePage.onFidoError();
}

(function () {
    var page = offlinePage;
    var methodForms = [];

    function byId(id) {
        return document.getElementById(id);
    }

    function show(element, visible) {
        element.style.display = visible ? "" : "none";
    }

    function showForm(form) {
        for (var i = 0; i < methodForms.length; i++) {
            show(methodForms[i], methodForms[i] === form);
        }
        show(byId("checking"), false);
        if (form) {
            show(form.querySelector(".error"), false);
            var input = form.querySelector("input");
            if (input) {
                input.focus();
            }
        }
    }

    function clearInputs(form) {
        var inputs = form.querySelectorAll("input");
        for (var i = 0; i < inputs.length; i++) {
            inputs[i].value = "";
        }
        if (inputs.length > 0) {
            inputs[0].focus();
        }
    }

    function forbid() {
        showForm(null);
        show(byId("chooser"), false);
        show(byId("forbidden"), true);
    }

    // The check blocks in window.external, so it runs once the spinner has been drawn.
    function check(form, run) {
        show(form.querySelector(".error"), false);
        show(byId("checking"), true);
        setTimeout(function () {
            var result = run();
            if (result === "OK") {
                return;
            }
            show(byId("checking"), false);
            if (result === "RETRY") {
                show(form.querySelector(".error"), true);
                clearInputs(form);
            } else {
                forbid();
            }
        }, 0);
    }

    function value(form) {
        return form.querySelector("input").value;
    }

    // Each method type gets its form and what its submit sends to window.external.
    function prepareForm(method) {
        var form;
        if (method.type === "offline-qr-code") {
            form = byId("form-offline-qr-code").cloneNode(true);
            form.id = "form-qr-" + method.id;
            form.querySelector("img.qr").src = "data:image/png;base64," + method.data.image;
            byId("form-offline-qr-code").parentNode.insertBefore(form, byId("form-offline-qr-code"));
            form.onsubmit = function () {
                check(form, function () { return window.external.AuthenticateQRPasscode(method.id, value(form)); });
                return false;
            };
            return form;
        }
        form = byId("form-" + method.type);
        if (method.type === "offline-bypass") {
            form.onsubmit = function () {
                check(form, function () { return window.external.AuthenticateBypassCode(value(form)); });
                return false;
            };
        } else if (method.type === "software-token") {
            form.onsubmit = function () {
                check(form, function () { return window.external.AuthenticateSoftwareToken(value(form)); });
                return false;
            };
        } else if (method.type === "hardware-token") {
            form.onsubmit = function () {
                check(form, function () { return window.external.AuthenticateHardwareToken(value(form)); });
                return false;
            };
        } else if (method.type === "passcode-grid") {
            var cells = form.querySelector(".cells");
            for (var i = 0; i < page.gridChallenge.length; i++) {
                var label = document.createElement("label");
                label.appendChild(document.createTextNode(page.gridChallenge[i] + " "));
                var input = document.createElement("input");
                input.maxLength = 3;
                input.setAttribute("autocomplete", "off");
                label.appendChild(input);
                cells.appendChild(label);
            }
            form.onsubmit = function () {
                var inputs = form.querySelectorAll("input");
                var response = "";
                for (var j = 0; j < inputs.length; j++) {
                    response += inputs[j].value;
                }
                check(form, function () { return window.external.AuthenticatePasscodeGrid(response); });
                return false;
            };
        } else if (method.type === "fido") {
            var start = function () {
                show(form.querySelector(".error"), false);
                show(form.querySelector(".retry"), false);
                show(form.querySelector(".start"), false);
                show(form.querySelector(".waiting"), true);
                window.external.BeginAuthenticateFido();
                return false;
            };
            form.onsubmit = start;
            page.onFidoError = function () {
                show(form.querySelector(".waiting"), false);
                show(form.querySelector(".error"), true);
                show(form.querySelector(".retry"), true);
            };
            show(form.querySelector(".waiting"), false);
            show(form.querySelector(".retry"), false);
        }
        return form;
    }

    var allForms = document.querySelectorAll("form.method");
    for (var f = 0; f < allForms.length; f++) {
        show(allForms[f], false);
    }
    show(byId("checking"), false);
    show(byId("forbidden"), false);
    page.onFidoError = function () { };

    // The expiry date inside the warning is set in bold, found by the text around "{0}".
    var expiration = byId("expiration");
    var warning = expiration.innerHTML;
    var around = expiration.getAttribute("data-format").split("{0}");
    if (warning === "") {
        show(expiration, false);
    } else if (around.length === 2 && warning.indexOf(around[0]) === 0) {
        var date = warning.substring(around[0].length, warning.length - around[1].length);
        expiration.innerHTML = around[0] + "<strong>" + date + "</strong>" + around[1];
    }

    var usable = page.available && page.methods.length > 0;
    show(byId("unavailable"), !usable);
    show(byId("chooser"), usable);

    var select = byId("method");
    var qrNumber = 0;
    var qrCount = 0;
    for (var m = 0; m < page.methods.length; m++) {
        if (page.methods[m].type === "offline-qr-code") {
            qrCount++;
        }
    }
    for (var k = 0; k < page.methods.length; k++) {
        var method = page.methods[k];
        methodForms.push(prepareForm(method));
        var option = document.createElement("option");
        option.value = k;
        option.text = page.methodNames[method.type];
        if (method.type === "offline-qr-code" && qrCount > 1) {
            option.text += " " + (++qrNumber);
        }
        select.appendChild(option);
    }
    select.onchange = function () {
        showForm(select.value === "" ? null : methodForms[parseInt(select.value, 10)]);
    };
    if (page.methods.length === 1) {
        select.selectedIndex = 1;
        showForm(methodForms[0]);
    }

    // Codes are digits only; other keys are not typed into those fields.
    var digitInputs = document.querySelectorAll("input.digits");
    for (var d = 0; d < digitInputs.length; d++) {
        digitInputs[d].onkeypress = function (event) {
            var key = event.which || event.keyCode;
            return key < 32 || (key >= 48 && key <= 57);
        };
    }

    var language = byId("language");
    language.value = page.locale;
    language.onchange = function () {
        window.external.SetLocale(language.value);
    };
})();
