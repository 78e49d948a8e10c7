import { defineConfig } from 'vite';

// The folder is served as https://selrarel.local, so asset paths stay relative.
export default defineConfig({
  base: './',
  build: { outDir: 'dist', emptyOutDir: true, chunkSizeWarningLimit: 8000 },
});
