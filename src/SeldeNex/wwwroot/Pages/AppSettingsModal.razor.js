// Opens the settings dialog and its info dialog.
export function ShowAppSettings(id) {
    ShowModalById(id);
}

export function ShowModalById(id) {
    document.getElementById(id)?.showModal();
}
