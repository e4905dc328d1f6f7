// The three PIN boxes of AuthPage: a typed digit moves focus to the next box.
function inputs() {
    return Array.from(document.querySelectorAll('#otp-form input'));
}

export function Init() {
    const boxes = inputs();
    boxes.forEach((box, index) => box.addEventListener('input', () => {
        box.value = box.value.replace(/\D/g, '').slice(0, 1);
        if (box.value && index + 1 < boxes.length)
            boxes[index + 1].focus();
    }));
}

export function GetPin() {
    return inputs().map(box => box.value).join('');
}
