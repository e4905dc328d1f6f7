// The detail page's charts: wind speed in #chart and wind direction in #chart2, the latest
// readings over time (Chart.js from lib/chart.umd.js).
const maxPoints = 60;
const charts = {};
const data = { labels: [], speed: [], direction: [] };

function create(id, label, values, color, max) {
    const host = document.getElementById(id);
    if (!host || !window.Chart)
        return;
    charts[id]?.destroy();
    host.innerHTML = '<canvas></canvas>';
    charts[id] = new Chart(host.firstChild, {
        type: 'line',
        data: { labels: data.labels, datasets: [{ label, data: values, borderColor: color, pointRadius: 0, tension: 0.3 }] },
        options: { animation: false, responsive: true, maintainAspectRatio: false, scales: { y: { min: 0, max } } }
    });
}

export function initChartsBase() {
    create('chart', 'Скорость ветра, м/с', data.speed, '#fb923c');
    create('chart2', 'Направление ветра, °', data.direction, '#3b82f6', 360);
}

export function forceReinitCharts() {
    initChartsBase();
}

export function resizeCharts() {
    Object.values(charts).forEach(chart => chart.resize());
}

export function registerOrientationResize() {
    window.addEventListener('resize', resizeCharts);
    window.addEventListener('orientationchange', resizeCharts);
}

export function AddDataToChart(speed, direction) {
    data.labels.push(new Date().toLocaleTimeString());
    data.speed.push(speed);
    data.direction.push(direction);
    if (data.labels.length > maxPoints) {
        data.labels.shift();
        data.speed.shift();
        data.direction.shift();
    }
    Object.values(charts).forEach(chart => chart.update());
}
