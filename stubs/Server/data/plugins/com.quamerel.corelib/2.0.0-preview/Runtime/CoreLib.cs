// Core Lib 2.0.0-preview
