// Helpers the app calls through IJSRuntime.

window.mfBack = {
    // Takes the focus off the active field so its pending value is committed; true when a field had it.
    blurActive: function () {
        const el = document.activeElement;
        if (!el || el === document.body || typeof el.blur !== "function") return false;
        el.blur();
        return true;
    },
    // Closes the topmost open popover (a select's or menu's list); true when one was open.
    closeTopPopover: function () {
        const open = document.querySelectorAll(".mud-popover-open");
        if (open.length === 0) return false;
        const overlays = document.querySelectorAll(".mud-overlay");
        if (overlays.length > 0) {
            overlays[overlays.length - 1].click();
        } else {
            document.dispatchEvent(new KeyboardEvent("keydown", { key: "Escape", bubbles: true }));
        }
        return true;
    }
};

// Keeps a dropdown panel inside the visible area while it is open, also when the window resizes.
window.mfKeepInView = {
    _handlers: {},
    attach: function (id) {
        const el = document.getElementById(id);
        if (!el) return;
        const keep = () => el.scrollIntoView({ block: "nearest" });
        keep();
        window.addEventListener("resize", keep);
        this._handlers[id] = keep;
    },
    detach: function (id) {
        const keep = this._handlers[id];
        if (!keep) return;
        window.removeEventListener("resize", keep);
        delete this._handlers[id];
    }
};
