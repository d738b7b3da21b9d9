// The EPUB reader of BookViewerPage2's HybridWebView. The view model evaluates reader.open, next,
// previous, goTo and setFontSize; the page posts "ready", "position" and "external" messages through
// the HybridWebView bridge. Chapters are read from /epub/<path in the book>, served by the page.
(function () {
    'use strict';
    // The elements counted as paragraphs, as for data-paragraph-index on the server's pages
    const paragraphSelector = 'p,h1,h2,h3,h4,h5,h6,li';
    const gap = 40;
    const content = document.getElementById('content');
    let spine = [];
    let spineIndex = -1;
    let page = 0;
    let queue = Promise.resolve();

    const post = message => window.HybridWebView.SendRawMessage(JSON.stringify(message));
    const stride = () => content.clientWidth + gap;
    const pageCount = () => Math.max(1, Math.round((content.scrollWidth + gap) / stride()));
    const paragraphs = () => content.querySelectorAll(paragraphSelector);

    // Commands run one after another, so quick page turns keep their order.
    function run(action) {
        return queue = queue.then(action).catch(error => console.error(error));
    }

    // The page on which an element starts; the first page with no element
    function pageOf(element) {
        if (!element) return 0;
        const rect = element.getClientRects()[0] || element.getBoundingClientRect();
        return Math.floor((rect.left - content.getBoundingClientRect().left + content.scrollLeft + 1) / stride());
    }

    // The first paragraph not entirely before the current page
    function firstVisibleParagraph() {
        const left = content.getBoundingClientRect().left;
        const list = paragraphs();
        for (let i = 0; i < list.length; i++) {
            if (Array.from(list[i].getClientRects()).some(rect => rect.right > left + 1)) return i;
        }
        return Math.max(0, list.length - 1);
    }

    function turnTo(target) {
        page = Math.min(Math.max(target, 0), pageCount() - 1);
        content.scrollLeft = page * stride();
        post({ type: 'position', spineIndex, paragraph: firstVisibleParagraph(), progress: (spineIndex + (page + 1) / pageCount()) / spine.length });
    }

    async function load(index) {
        if (index === spineIndex) return;
        const url = new URL('/epub/' + spine[index].split('/').map(encodeURIComponent).join('/'), location.href);
        const response = await fetch(url);
        if (!response.ok) throw new Error(`${url} answered ${response.status}`);
        const text = await response.text();
        let doc = new DOMParser().parseFromString(text, 'application/xhtml+xml');
        if (doc.getElementsByTagName('parsererror').length) doc = new DOMParser().parseFromString(text, 'text/html');
        // Links, images and style sheets point into the book relative to the chapter.
        for (const element of doc.querySelectorAll('[src], [href], image')) {
            for (const name of ['src', 'href', 'xlink:href']) {
                const value = element.getAttribute(name);
                if (value !== null) element.setAttribute(name, new URL(value, url).href);
            }
        }
        const nodes = [...(doc.head ? doc.head.querySelectorAll('link[rel~="stylesheet"], style') : []), ...(doc.body ? doc.body.childNodes : [])];
        content.replaceChildren(...nodes.map(node => document.importNode(node, true)));
        spineIndex = index;
        page = 0;
        // Pages are counted once images and style sheets are laid out.
        await Promise.all([...content.querySelectorAll('img, link')].map(o => o.complete || new Promise(done => { o.onload = o.onerror = done; })));
        await document.fonts.ready;
    }

    const reader = window.reader = {
        open(order, index, paragraph, fontSize) {
            return run(async () => {
                spine = order;
                spineIndex = -1;
                content.style.fontSize = fontSize + 'px';
                await load(index);
                turnTo(pageOf(paragraphs()[paragraph]));
            });
        },
        next() {
            return run(async () => {
                if (page + 1 < pageCount()) turnTo(page + 1);
                else if (spineIndex + 1 < spine.length) { await load(spineIndex + 1); turnTo(0); }
            });
        },
        previous() {
            return run(async () => {
                if (page > 0) turnTo(page - 1);
                else if (spineIndex > 0) { await load(spineIndex - 1); turnTo(pageCount() - 1); }
            });
        },
        goTo(index, anchor) {
            return run(async () => {
                await load(index);
                turnTo(pageOf(anchor ? content.querySelector(`[id="${CSS.escape(anchor)}"], [name="${CSS.escape(anchor)}"]`) : null));
            });
        },
        // Keeps the first visible paragraph on screen while the text flows anew.
        setFontSize(fontSize) {
            return run(() => {
                const paragraph = firstVisibleParagraph();
                content.style.fontSize = fontSize + 'px';
                if (spineIndex >= 0) turnTo(pageOf(paragraphs()[paragraph]));
            });
        }
    };

    window.addEventListener('resize', () => run(() => { if (spineIndex >= 0) turnTo(pageOf(paragraphs()[firstVisibleParagraph()])); }));

    // Links inside the book turn to their chapter and anchor; any other link opens outside.
    content.addEventListener('click', event => {
        const link = event.target.closest('a[href]');
        if (!link) return;
        event.preventDefault();
        const url = new URL(link.getAttribute('href'), location.href);
        if (url.origin === location.origin && url.pathname.startsWith('/epub/')) {
            const index = spine.indexOf(decodeURIComponent(url.pathname.slice('/epub/'.length)));
            if (index >= 0) reader.goTo(index, decodeURIComponent(url.hash.slice(1)));
        } else {
            post({ type: 'external', url: url.href });
        }
    });

    post({ type: 'ready' });
})();
